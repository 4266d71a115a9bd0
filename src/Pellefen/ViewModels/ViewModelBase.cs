/*
 * Common ReactiveObject base that gives view models change notification.
 */
using ReactiveUI;

namespace Pellefen.ViewModels;

public class ViewModelBase : ReactiveObject
{
}
