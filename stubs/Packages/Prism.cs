// Stand-in for Prism.Forms 7.0 and Prism.Unity.Forms (not served by the registry): the members the
// app calls, doing the real work of view model base, commands, page navigation by name, alerts and
// the application base on the served Unity container.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Unity;
using Unity.Injection;
using Unity.Resolution;
using Xamarin.Forms;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>Page IXVANIA.Views.X gets IXVANIA.ViewModels.XViewModel, built by the container.</summary>
    public static class ViewModelLocator
    {
        public static readonly BindableProperty AutowireViewModelProperty = BindableProperty.CreateAttached(
            "AutowireViewModel", typeof(bool), typeof(ViewModelLocator), false, propertyChanged: OnAutowireChanged);

        public static bool GetAutowireViewModel(BindableObject view) => (bool)view.GetValue(AutowireViewModelProperty);

        public static void SetAutowireViewModel(BindableObject view, bool value) => view.SetValue(AutowireViewModelProperty, value);

        static void OnAutowireChanged(BindableObject view, object oldValue, object newValue)
        {
            if (!(bool)newValue || !(view is Page page)) return;
            var type = page.GetType();
            var name = type.FullName.Replace(".Views.", ".ViewModels.") + "ViewModel";
            // A page with no matching view model type throws here, whereas Prism leaves that
            // page's binding context as it was.
            var viewModelType = type.Assembly.GetType(name) ?? throw new InvalidOperationException("No view model " + name);
            var navigation = new PageNavigationService(page);
            page.BindingContext = Prism.Unity.PrismApplication.Container.Resolve(viewModelType, null, new DependencyOverride(typeof(INavigationService), navigation));
        }
    }
}

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        readonly Action _execute;

        public DelegateCommand(Action executeMethod)
        {
            _execute = executeMethod;
        }

        /// <summary>
        /// Handlers are discarded and CanExecute is always true in this stub; Prism's
        /// DelegateCommand can take a canExecute delegate and raise this event.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute();
    }
}

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        void RegisterInstance<TInterface>(TInterface instance);
        void RegisterForNavigation<TView>() where TView : Page;
    }
}

namespace Prism.Services
{
    public interface IPageDialogService
    {
        Task DisplayAlertAsync(string title, string message, string cancelButton);
        Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton);
    }

    /// <summary>Shows the alert on the page now on show and answers the user's choice.</summary>
    public class PageDialogService : IPageDialogService
    {
        public Task DisplayAlertAsync(string title, string message, string cancelButton)
            => PageNavigationService.ShownPage().DisplayAlert(title, message, cancelButton);

        public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton)
            => PageNavigationService.ShownPage().DisplayAlert(title, message, acceptButton, cancelButton);
    }
}

namespace Prism.Navigation
{
    public enum NavigationMode { Back, New }

    public class NavigationParameters : Dictionary<string, object>
    {
    }

    public static class NavigationParametersExtensions
    {
        internal const string ModeKey = "__NavigationMode";

        public static NavigationMode GetNavigationMode(this NavigationParameters parameters)
            => parameters.TryGetValue(ModeKey, out var mode) ? (NavigationMode)mode : NavigationMode.New;
    }

    public interface INavigatedAware
    {
        void OnNavigatedFrom(NavigationParameters parameters);
        void OnNavigatedTo(NavigationParameters parameters);
    }

    public interface INavigatingAware
    {
        void OnNavigatingTo(NavigationParameters parameters);
    }

    public interface INavigationAware : INavigatedAware, INavigatingAware
    {
    }

    public interface INavigationService
    {
        Task NavigateAsync(string name, NavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);
        Task<bool> GoBackAsync();
    }

    /// <summary>Navigates by page name, relative to the page whose view model holds it.</summary>
    public class PageNavigationService : INavigationService
    {
        static bool _resetting;
        readonly Page _page;

        public PageNavigationService(Page page)
        {
            _page = page;
        }

        static Application App => Application.Current;

        static IReadOnlyList<Page> Modals => App.MainPage?.Navigation.ModalStack ?? new List<Page>();

        /// <summary>The page the user sees: the top modal page, else the main page, down to its content.</summary>
        public static Page ShownPage() => Inner(Modals.LastOrDefault() ?? App.MainPage);

        static Page Inner(Page page)
        {
            if (page is MasterDetailPage master) return Inner(master.Detail);
            if (page is NavigationPage navigation) return Inner(navigation.CurrentPage);
            return page;
        }

        /// <summary>
        /// The parameters argument is ignored, so view models get only the navigation mode; Prism
        /// hands the caller's parameters on.
        /// </summary>
        public async Task NavigateAsync(string name, NavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            var absolute = name.StartsWith("/") || name.Contains("://");
            var segments = (name.Contains("://") ? name.Substring(name.IndexOf("://") + 3) : name).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var left = ShownPage();
            var master = Ancestor<MasterDetailPage>(_page);

            if (absolute || _page == null)
            {
                // An absolute path builds only its first two segments here, while Prism builds
                // every segment of the path.
                var root = CreatePage(segments[0]);
                if (segments.Length > 1)
                {
                    var inner = CreatePage(segments[1]);
                    if (root is NavigationPage navigation) await navigation.PushAsync(inner, false);
                    else await ((NavigationPage)((MasterDetailPage)root).Detail).PushAsync(inner, false);
                }
                Raise(root, true);
                _resetting = true;
                try
                {
                    while (Modals.Count > 0) await App.MainPage.Navigation.PopModalAsync(false);
                }
                finally
                {
                    _resetting = false;
                }
                App.MainPage = root;
                NavigatedFrom(left);
                Raise(root, false);
            }
            else
            {
                // MainMasterDetailPage/X from inside that page keeps it and pushes X onto its detail.
                var keepsMaster = master != null && segments[0] == master.GetType().Name;
                var page = CreatePage(segments[keepsMaster ? 1 : 0]);
                var navigation = keepsMaster ? (NavigationPage)master.Detail : Ancestor<NavigationPage>(_page);
                Raise(page, true);
                if (navigation != null && useModalNavigation != true) await navigation.PushAsync(page, animated);
                else await App.MainPage.Navigation.PushModalAsync(page, animated);
                NavigatedFrom(left);
                Raise(page, false);
            }
        }

        public async Task<bool> GoBackAsync()
        {
            var navigation = Ancestor<NavigationPage>(_page);
            if (navigation != null && navigation.StackDepth > 1)
            {
                await navigation.PopAsync();
                return true;
            }
            var root = _page;
            while (root?.Parent is Page parent) root = parent;
            if (root != null && Modals.Contains(root))
            {
                await App.MainPage.Navigation.PopModalAsync();
                return true;
            }
            return false;
        }

        static T Ancestor<T>(Element element) where T : Element
        {
            for (; element != null; element = element.Parent)
                if (element is T found) return found;
            return null;
        }

        static Page CreatePage(string name)
        {
            var page = (Page)Prism.Unity.PrismApplication.Container.Resolve<object>(name);
            var navigation = (page as MasterDetailPage)?.Detail as NavigationPage ?? page as NavigationPage;
            if (navigation != null) navigation.Popped += (sender, e) => OnBack(e.Page);
            return page;
        }

        internal static void OnModalPopped(Page modal)
        {
            if (!_resetting) OnBack(modal);
        }

        static void OnBack(Page left)
        {
            NavigatedFrom(Inner(left));
            (ShownPage().BindingContext as INavigatedAware)?.OnNavigatedTo(Parameters(NavigationMode.Back));
        }

        /// <summary>
        /// The page that is left always gets the New mode, even after a back step, where Prism
        /// passes Back.
        /// </summary>
        static void NavigatedFrom(Page page)
        {
            (page?.BindingContext as INavigatedAware)?.OnNavigatedFrom(Parameters(NavigationMode.New));
        }

        /// <summary>Calls OnNavigatingTo (before) or OnNavigatedTo (after) on the page and the pages it shows inside.</summary>
        static void Raise(Page page, bool before)
        {
            var parameters = Parameters(NavigationMode.New);
            foreach (var shown in Chain(page))
            {
                if (before) (shown.BindingContext as INavigatingAware)?.OnNavigatingTo(parameters);
                else (shown.BindingContext as INavigatedAware)?.OnNavigatedTo(parameters);
            }
        }

        static IEnumerable<Page> Chain(Page page)
        {
            while (page != null)
            {
                yield return page;
                page = page is MasterDetailPage master ? master.Detail : (page as NavigationPage)?.CurrentPage;
            }
        }

        static NavigationParameters Parameters(NavigationMode mode)
            => new NavigationParameters { [NavigationParametersExtensions.ModeKey] = mode };
    }
}

namespace Prism.Unity
{
    public abstract class PrismApplication : Application, IContainerRegistry
    {
        internal static IUnityContainer Container;

        protected INavigationService NavigationService { get; }

        protected PrismApplication()
        {
            Container = new UnityContainer();
            // Only the dialog service is registered up front, whereas Prism's application base
            // also registers navigation, event aggregator and other services.
            Container.RegisterInstance<IPageDialogService>(new PageDialogService());
            ModalPopped += (sender, e) => PageNavigationService.OnModalPopped(e.Modal);
            RegisterTypes(this);
            NavigationService = new PageNavigationService(null);
            OnInitialized();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();

        void IContainerRegistry.RegisterInstance<TInterface>(TInterface instance) => Container.RegisterInstance(instance);

        void IContainerRegistry.RegisterForNavigation<TView>() => Container.RegisterType<object, TView>(typeof(TView).Name, new InjectionConstructor());
    }
}
