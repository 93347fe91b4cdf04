/*
 * Gives the add-on's string resources one shared ResourceManager, which the Resource class reads
 * its strings through.
 */
namespace NinjaTrader.Custom {
    // The part of the resource designer that holds the ResourceManager for Resource.resx.
    public partial class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // The manager is built on the first read from the assembly's embedded resources
                // and reused for every later read.
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("NinjaTrader.Custom.Resource", typeof(Resource).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
