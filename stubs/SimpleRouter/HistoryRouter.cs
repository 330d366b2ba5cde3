// Stand-in for the Avalonia.SimpleRouter package, which no registry here serves: only the members
// the launcher calls. Page view models come from the factory it is given.
namespace Avalonia.SimpleRouter;

public class HistoryRouter<TViewModelBase>(Func<Type, TViewModelBase> createViewModel) where TViewModelBase : class
{
    private readonly List<TViewModelBase> _history = [];
    private int _index = -1;

    public event Action<TViewModelBase>? CurrentViewModelChanged;

    public bool HasPrev => _index > 0;
    public bool HasNext => _index < _history.Count - 1;

    /// <summary>
    /// Creates the view model, drops any forward history and makes it the current page.
    /// </summary>
    public T GoTo<T>() where T : TViewModelBase
    {
        var viewModel = (T)createViewModel(typeof(T));
        _history.RemoveRange(_index + 1, _history.Count - _index - 1);
        _history.Add(viewModel);
        _index++;
        CurrentViewModelChanged?.Invoke(viewModel);
        return viewModel;
    }

    public void Back()
    {
        if (HasPrev)
            CurrentViewModelChanged?.Invoke(_history[--_index]);
    }

    public void Forward()
    {
        if (HasNext)
            CurrentViewModelChanged?.Invoke(_history[++_index]);
    }
}
