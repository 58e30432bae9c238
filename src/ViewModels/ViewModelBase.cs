/*
 * An empty ReactiveObject base type with no members of its own.
 */
using ReactiveUI;

namespace ObvoDex.ViewModels;

public class ViewModelBase : ReactiveObject
{

}
