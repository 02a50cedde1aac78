// Stand-in for the Maptek libraries the Workbench hands to its plug-ins: property-change binding
// support, a collection that may be changed from worker threads while bound, safe background threads
// and delegate commands. Only the members WelriTec calls.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using Maptek.Workbench.Client;

namespace Maptek.Libraries.BindingSupport
{
    [AttributeUsage(AttributeTargets.Property)]
    public class AutoNotifyPropertyChangeAttribute : Attribute
    {
    }

    /// <summary>Marks a property whose value follows another property's.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class AutoNotifyPropertyChangeDependencyAttribute : Attribute
    {
        public AutoNotifyPropertyChangeDependencyAttribute(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }

        /// <summary>Also notify when the items of that property's collection change.</summary>
        public bool NotifyOnCollectionItemsChange { get; set; }
    }

    public abstract class AutoNotifyPropertyChangeDependencyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raises the change of propertyName, then of each property that declares a dependency on it.</summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            foreach (PropertyInfo dependent in GetType().GetProperties())
            {
                var dependency = dependent.GetCustomAttribute<AutoNotifyPropertyChangeDependencyAttribute>();
                if (dependency?.PropertyName != propertyName)
                    continue;
                if (dependency.NotifyOnCollectionItemsChange && GetType().GetProperty(propertyName).GetValue(this) is INotifyCollectionChanged items)
                    items.CollectionChanged += (sender, e) => NotifyPropertyChanged(dependent.Name);
                NotifyPropertyChanged(dependent.Name);
            }
        }
    }

    /// <summary>An observable collection whose changes from other threads are handed to the thread it was made on (the UI's).</summary>
    public class BindableCollection<T> : ObservableCollection<T>
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public T Find(Predicate<T> match) => this.FirstOrDefault(item => match(item));

        protected override void InsertItem(int index, T item) => OnContext(() => base.InsertItem(index, item));

        protected override void RemoveItem(int index) => OnContext(() => base.RemoveItem(index));

        private void OnContext(Action change)
        {
            if (_context == null || _context == SynchronizationContext.Current)
                change();
            else
                _context.Send(state => change(), null);
        }
    }

    public static class SafeThread
    {
        /// <summary>Runs action on a background thread; its exception is logged, not thrown.</summary>
        public static void Start(Action action)
        {
            new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    SafeInvoke.InvokeErrorLogger.Error(e, "Background thread failed");
                }
            }) { IsBackground = true }.Start();
        }
    }

    public static class SafeInvoke
    {
        public static Logger InvokeErrorLogger { get; } = new Logger();
    }
}

namespace Maptek.Libraries.WPFSupport
{
    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(bool canExecute, Action execute)
            : base(canExecute, parameter => execute())
        {
        }
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly bool _canExecute;
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute)
            : this(true, execute)
        {
        }

        public DelegateCommand(bool canExecute, Action<T> execute)
        {
            _canExecute = canExecute;
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => _canExecute;

        public void Execute(object parameter) => _execute((T)parameter);
    }
}
