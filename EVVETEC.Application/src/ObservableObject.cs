/*
 * Base for objects that tell bound listeners about property changes. Derived setters call Set,
 * which stores the new value and raises PropertyChanged only when the value actually differs.
 */
namespace EVVETEC.Application;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // Equal values return false without raising an event, so repeated assignments stay silent.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        Raise(name);

        return true;
    }

    protected void Raise([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
