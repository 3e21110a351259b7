/*
 * Carries view data for tag placement; its scale starts at 1.
 */
using System.ComponentModel;

namespace RvDeepClean.DataModels
{
    public class TagViewInfo
    {
        [Description("Scale of the view where new tags are required.")]
        public virtual int ViewScale { get; set; } = 1;
    }
}
