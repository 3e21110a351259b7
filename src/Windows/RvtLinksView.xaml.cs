/*
 * Modal dialog that edits App.aData.RvtLinksVM in place. A deep clone of the link list is taken
 * when the dialog is built, and any close other than OK puts that snapshot back. Refresh reloads
 * the links from the document.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RvUtils.Components;

namespace RvDeepClean.Windows
{
    public partial class RvtLinksView
    {
        /// <summary>
        /// The default of true means closing by any route other than OK, such as the title-bar
        /// button, counts as cancel.
        /// </summary>
        private bool aborted = true;
        private List<DataModels.LinkItem> originalItems;

        public RvtLinksView()
        {
            InitializeComponent();

            // The deep clone keeps later edits to the bound items from reaching the snapshot.
            originalItems = App.aData.RvtLinksVM.LinkCollection.DeepClone().ToList();
            this.DataContext = App.aData.RvtLinksVM;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            aborted = false;
            this.Close();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            aborted = true;
           this.Close();
        }


        private void Window_Closed(object sender, System.EventArgs e)
        {
            if (aborted)
            {
                App.aData.RvtLinksVM.RestoreLinkCollection(originalItems);
            }
        }

        private void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            App.aData.RvtLinksVM.UpdateLinks();
        }
    }
}
