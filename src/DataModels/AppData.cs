/*
 * Groups the product name, an Executed flag and the two view models the tool works with.
 */
using RvDeepClean.ViewModels;
using RvUtils.DataModels;
using System.Xml.Serialization;
using static RvDeepClean.App;

namespace RvDeepClean.DataModels
{
    public class AppData
    {
        public string AppName { get; set; }
        public bool Executed { get; set; }
        public MainViewModel MainVM { get; set; }
        public RvtLinksViewModel RvtLinksVM { get; set; }

        public AppData()
        {
            // While settings load, every property keeps its default of null or false.
            if (LoadingSettings) return;
            AppName = rUtils.productFamily;
            MainVM = new MainViewModel();
            RvtLinksVM = new RvtLinksViewModel();
        }
    }
}
