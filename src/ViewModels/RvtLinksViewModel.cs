/*
 * Keeps an observable list of the document's Revit link instances as checkable items, with a
 * default collection view sorted by name. UpdateLinks rebuilds the list from the current document
 * and keeps ticks on ids that were already checked. RestoreLinkCollection refills it from a given
 * list.
 */
using RvDeepClean.DataModels;
using RvUtils.Components;
using RvUtils.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Xml.Serialization;

namespace RvDeepClean.ViewModels
{
    public class RvtLinksViewModel : ViewModelBase
    {
        #region Fields
        private ObservableCollection<LinkItem> _linkCollection;
        private ICollectionView _linkView;
        #endregion

        #region Properties
        /// <summary>
        /// Notifies only when a different instance is assigned; the view built in the constructor
        /// stays on the original collection.
        /// </summary>
        public ObservableCollection<LinkItem> LinkCollection { get => _linkCollection; set { if (value != _linkCollection) { _linkCollection = value; OnPropertyChanged(nameof(LinkCollection)); } } }
        /// <summary>
        /// XmlSerializer skips this view, while LinkCollection is still written.
        /// </summary>
        [XmlIgnore]
        public ICollectionView LinkView { get => _linkView; set { if (value != _linkView) { _linkView = value; OnPropertyChanged(nameof(LinkView)); } } }
        #endregion

        #region Constructors
        public RvtLinksViewModel()
        {
            _linkCollection = new ObservableCollection<LinkItem>();
            // While settings load, the list starts empty instead of reading App.rUtils.doc.
            if (!App.LoadingSettings) { UpdateLinks(); }
            // GetDefaultView returns the shared default view for this collection, so bindings to
            // the same collection share this name sort.
            _linkView = CollectionViewSource.GetDefaultView(_linkCollection);
            _linkView.SortDescriptions.Add(new SortDescription(nameof(LinkItem.Name), ListSortDirection.Ascending));
        }
        #endregion

        #region Methods
        public void RestoreLinkCollection(List<LinkItem> originalItems)
        {
            // The same collection is cleared and refilled, so LinkView keeps working; a null list
            // throws after the clear has already emptied it.
            _linkCollection.Clear();
            originalItems.ForEach(x => _linkCollection.Add(x));
        }

        public void UpdateLinks()
        {
            // Checked ids are taken before the clear discards their items. Example: 101 checked,
            // document now has 101 and 205, so 101 stays checked, 205 starts unchecked, and
            // removed links drop out.
            List<int> chckdIds = _linkCollection.Where(x => x.IsChecked).Select(x => x.IdInt).ToList();
            _linkCollection.Clear();
            foreach (Autodesk.Revit.DB.RevitLinkInstance el in new Autodesk.Revit.DB.FilteredElementCollector(App.rUtils.doc).OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance)))
            {
                var newLink = new LinkItem()
                {
                    IdInt = el.Id.IntegerValue,
                    Name = Utils.LinkName(el),
                    IsChecked = chckdIds.Contains(el.Id.IntegerValue)
                };
                _linkCollection.Add(newLink);
            }
        }
        #endregion
    }
}
