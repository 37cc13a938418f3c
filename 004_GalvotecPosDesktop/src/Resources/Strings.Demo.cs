namespace Galvotec.Pos.Desktop.Resources {

    // Keys DemoPosApi.BranchProfile.cs reads that no designer piece declared; looked up like the rest.
    public partial class Strings {

        public static string StockNoSupplier {
            get {
                return ResourceManager.GetString("StockNoSupplier", resourceCulture);
            }
        }

        public static string CommonInvalidRequest {
            get {
                return ResourceManager.GetString("CommonInvalidRequest", resourceCulture);
            }
        }

        public static string BranchProfileCodeFormat {
            get {
                return ResourceManager.GetString("BranchProfileCodeFormat", resourceCulture);
            }
        }
    }
}
