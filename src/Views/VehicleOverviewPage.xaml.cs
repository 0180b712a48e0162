/*
 * Wires the vehicle list page to its view model by giving it a callback that refreshes the list
 * control, and by forwarding a menu callback to it.
 */
using System;
using IXVANIA.Controls;
using IXVANIA.Models;
using IXVANIA.ViewModels;
using Xamarin.Forms;

namespace IXVANIA.Views
{
	public partial class VehicleOverviewPage : ContentPage
	{
		public VehicleOverviewPage()
		{
			InitializeComponent();
            ((VehicleOverviewPageViewModel)this.BindingContext).RefreshList = new Func<int>(() =>
            {
                // Lets the view model redraw the list without holding the control; the returned 1
                // is a fixed value.
                this.VehicleList.CollectionChanged();
                return 1;
            });
        }

        /// <summary>
        /// Stores nothing itself, so BindingContext must already be a VehicleOverviewPageViewModel
        /// or the cast throws.
        /// </summary>
        public Func<int> ShowMenueCommand
        {
            get
            {
                return ((VehicleOverviewPageViewModel)this.BindingContext).ShowMenueCommand;
            }
            set
            {
                ((VehicleOverviewPageViewModel)this.BindingContext).ShowMenueCommand = value;
            }
        }
    }
}
