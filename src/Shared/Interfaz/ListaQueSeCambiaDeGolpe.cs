using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;

namespace SolvaDor.Shared.Interfaz;

/// <summary>
/// Una lista que se avisa del cambio todo de una vez. El DataGrid la repinta entera con una
/// sola carga de fila; con un avalancha de avisos uno por uno repinta fila a fila, y por
/// eso se veían las columnas encogiéndose y ensanchándose.
/// </summary>
public sealed class ListaQueSeCambiaDeGolpe<T> : ObservableCollection<T>
{
    public void CambiarTodo(System.Collections.Generic.IEnumerable<T> nuevos)
    {
        // Throws if a CollectionChanged handler is already running, so the list is never rebuilt
        // in the middle of another notification.
        CheckReentrancy();

        // Writing to Items directly skips the per-item events; the one Reset below replaces all of
        // them.
        Items.Clear();
        foreach (var fila in nuevos)
        {
            Items.Add(fila);
        }

        // Count and the indexer are announced by hand because direct Items edits do not raise
        // them.
        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
