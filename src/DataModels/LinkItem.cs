/*
 * Represents one Revit link instance as a checkable entry by integer id and name; the checked
 * setter only stores a changed value and sends no notification.
 */
using System;

namespace RvDeepClean.DataModels
{
    [Serializable]
    public class LinkItem
    {
        public int IdInt { get; set; }
        public string Name { get; set; }
        public bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                }
            }
        }
    }
}
