namespace Galvotec.Pos.Desktop.Resources {

    // Keys DemoPosApi.QrMenu.cs reads that no designer piece declared; looked up like the rest.
    public partial class Strings {

        public static string QrMenuCategoryNotFound {
            get {
                return ResourceManager.GetString("QrMenuCategoryNotFound", resourceCulture);
            }
        }

        public static string QrMenuInvalidCatalogKey {
            get {
                return ResourceManager.GetString("QrMenuInvalidCatalogKey", resourceCulture);
            }
        }

        public static string QrMenuNote {
            get {
                return ResourceManager.GetString("QrMenuNote", resourceCulture);
            }
        }

        public static string QrMenuSoldOutNote {
            get {
                return ResourceManager.GetString("QrMenuSoldOutNote", resourceCulture);
            }
        }

        public static string QrMenuSource {
            get {
                return ResourceManager.GetString("QrMenuSource", resourceCulture);
            }
        }

        public static string QrMenuTag {
            get {
                return ResourceManager.GetString("QrMenuTag", resourceCulture);
            }
        }

        public static string QrPartialNote {
            get {
                return ResourceManager.GetString("QrPartialNote", resourceCulture);
            }
        }

        public static string QrRequestNoTable {
            get {
                return ResourceManager.GetString("QrRequestNoTable", resourceCulture);
            }
        }

        public static string QrRequestNotMenu {
            get {
                return ResourceManager.GetString("QrRequestNotMenu", resourceCulture);
            }
        }

        public static string QrRequestNotSilentOnly {
            get {
                return ResourceManager.GetString("QrRequestNotSilentOnly", resourceCulture);
            }
        }

        public static string QrRequestOpenHoursIncomplete {
            get {
                return ResourceManager.GetString("QrRequestOpenHoursIncomplete", resourceCulture);
            }
        }
    }
}
