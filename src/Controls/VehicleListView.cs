using System.Windows.Input;
using Xamarin.Forms;

namespace IXVANIA.Controls
{
    /// <summary>
    /// The job list: a row per vehicle, a tap runs ItemTappedCommand with the tapped vehicle.
    /// </summary>
    public class VehicleListView : ListView
    {
        public static readonly BindableProperty ItemTappedCommandProperty = BindableProperty.Create(nameof(ItemTappedCommand), typeof(ICommand), typeof(VehicleListView));

        public ICommand ItemTappedCommand
        {
            get { return (ICommand)GetValue(ItemTappedCommandProperty); }
            set { SetValue(ItemTappedCommandProperty, value); }
        }

        public VehicleListView()
        {
            ItemTapped += (sender, e) => ItemTappedCommand?.Execute(e.Item);
        }

        /// <summary>
        /// Shows the view model's current Vehicles, which a search replaces without notifying.
        /// </summary>
        public void CollectionChanged()
        {
            SetBinding(ItemsSourceProperty, new Binding("Vehicles"));
        }
    }
}
