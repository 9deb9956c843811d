/*
 * Hosts a list whose selection picks a model from the page model, renews that model's chart and
 * shows it in a ReportPage inside the page's frame, while Refresh repeats this for the page
 * model's current entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GlobalProtectAutonomousDEMSelfServe.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace GlobalProtectAutonomousDEMSelfServe.Views
{
    [INotifyPropertyChanged]
    public sealed partial class SelfServePage : Page
    {
        public SelfServePageModel Model { get; }

        public SelfServePage()
        {
            this.InitializeComponent();
            Model = App.Instance.Services.GetRequiredService<SelfServePageModel>();
            // Hands the resolved page model a reference back to this page.
            Model.Page = this;
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var model = Model.IndexToModel(list.SelectedIndex);
            model?.RenewChart();
            frame.Navigate(typeof(ReportPage), model);
        }

        public void Refresh()
        {
            var model = Model.Current;
            // Unlike the selection handler, which navigates even when the lookup returns null,
            // Refresh shows nothing when there is no current model.
            if (model != null)
            {
                model.RenewChart();
                frame.Navigate(typeof(ReportPage), model);
            }
        }
    }
}
