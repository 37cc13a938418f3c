namespace Galvotec.Pos.Desktop.Resources {
    using System;
    
    
    public partial class Strings {
        
        /// <summary>
        ///   Looks up a localized string similar to Paper.
        /// </summary>
        public static string Fsc_Paper {
            get {
                return ResourceManager.GetString("Fsc_Paper", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Low paper.
        /// </summary>
        public static string Fsc_PaperLow {
            get {
                return ResourceManager.GetString("Fsc_PaperLow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Paper OK.
        /// </summary>
        public static string Fsc_PaperOk {
            get {
                return ResourceManager.GetString("Fsc_PaperOk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Out of paper.
        /// </summary>
        public static string Fsc_PaperOut {
            get {
                return ResourceManager.GetString("Fsc_PaperOut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Receipt open.
        /// </summary>
        public static string Fsc_ReceiptOpen {
            get {
                return ResourceManager.GetString("Fsc_ReceiptOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Refresh.
        /// </summary>
        public static string Fsc_Refresh {
            get {
                return ResourceManager.GetString("Fsc_Refresh", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Report line width.
        /// </summary>
        public static string Fsc_ReportLine {
            get {
                return ResourceManager.GetString("Fsc_ReportLine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Simulator.
        /// </summary>
        public static string Fsc_Simulator {
            get {
                return ResourceManager.GetString("Fsc_Simulator", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fiscal module.
        /// </summary>
        public static string Fsc_Status {
            get {
                return ResourceManager.GetString("Fsc_Status", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vendor.
        /// </summary>
        public static string Fsc_Vendor {
            get {
                return ResourceManager.GetString("Fsc_Vendor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to X report (the device&apos;s X counter).
        /// </summary>
        public static string Fsc_XReport {
            get {
                return ResourceManager.GetString("Fsc_XReport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to X report (non-fiscal).
        /// </summary>
        public static string Fsc_XTitle {
            get {
                return ResourceManager.GetString("Fsc_XTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Z no.
        /// </summary>
        public static string Fsc_ZNo {
            get {
                return ResourceManager.GetString("Fsc_ZNo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There was a sale since the last Z report.
        /// </summary>
        public static string Fsc_ZReports {
            get {
                return ResourceManager.GetString("Fsc_ZReports", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Daily Z report required.
        /// </summary>
        public static string Fsc_ZRequired {
            get {
                return ResourceManager.GetString("Fsc_ZRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Help.
        /// </summary>
        public static string Help_App {
            get {
                return ResourceManager.GetString("Help_App", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copied.
        /// </summary>
        public static string Help_Copied {
            get {
                return ResourceManager.GetString("Help_Copied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy.
        /// </summary>
        public static string Help_Copy {
            get {
                return ResourceManager.GetString("Help_Copy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy failed.
        /// </summary>
        public static string Help_CopyFailed {
            get {
                return ResourceManager.GetString("Help_CopyFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Device.
        /// </summary>
        public static string Help_Device {
            get {
                return ResourceManager.GetString("Help_Device", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This PC is not registered yet.
        /// </summary>
        public static string Help_DeviceNotRegistered {
            get {
                return ResourceManager.GetString("Help_DeviceNotRegistered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email.
        /// </summary>
        public static string Help_EmailLabel {
            get {
                return ResourceManager.GetString("Help_EmailLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hours.
        /// </summary>
        public static string Help_HoursLabel {
            get {
                return ResourceManager.GetString("Help_HoursLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Galvotec POS is a full-screen restaurant POS for Windows.
        /// </summary>
        public static string Help_InfoIntro {
            get {
                return ResourceManager.GetString("Help_InfoIntro", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to About.
        /// </summary>
        public static string Help_InfoTitle {
            get {
                return ResourceManager.GetString("Help_InfoTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to License.
        /// </summary>
        public static string Help_License {
            get {
                return ResourceManager.GetString("Help_License", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Valid until {0} ({1} days remaining).
        /// </summary>
        public static string Help_LicenseDetail {
            get {
                return ResourceManager.GetString("Help_LicenseDetail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to By email.
        /// </summary>
        public static string Help_Mail {
            get {
                return ResourceManager.GetString("Help_Mail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Support phone.
        /// </summary>
        public static string Help_PhoneLabel {
            get {
                return ResourceManager.GetString("Help_PhoneLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Privacy.
        /// </summary>
        public static string Help_Privacy {
            get {
                return ResourceManager.GetString("Help_Privacy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to GPU {0} ({1} MB).
        /// </summary>
        public static string Help_RenderHardware {
            get {
                return ResourceManager.GetString("Help_RenderHardware", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Screen engine {0} / render engine {1} ({2}).
        /// </summary>
        public static string Help_RenderSoftware {
            get {
                return ResourceManager.GetString("Help_RenderSoftware", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string Help_Server {
            get {
                return ResourceManager.GetString("Help_Server", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The POS server could not be reached.
        /// </summary>
        public static string Help_ServerUnreachable {
            get {
                return ResourceManager.GetString("Help_ServerUnreachable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to POS server version {0}.
        /// </summary>
        public static string Help_ServerVersion {
            get {
                return ResourceManager.GetString("Help_ServerVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backspace read the ten-key editor. Esc cancel. Enter confirm..
        /// </summary>
        public static string Help_Shortcuts {
            get {
                return ResourceManager.GetString("Help_Shortcuts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to For support, please read the message below and send a screenshot of this screen to the address you were given. You will receive help as soon as possible..
        /// </summary>
        public static string Help_SupportIntro {
            get {
                return ResourceManager.GetString("Help_SupportIntro", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Support message.
        /// </summary>
        public static string Help_SupportTextHeader {
            get {
                return ResourceManager.GetString("Help_SupportTextHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contact &amp; support.
        /// </summary>
        public static string Help_SupportTitle {
            get {
                return ResourceManager.GetString("Help_SupportTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time now.
        /// </summary>
        public static string Help_Time {
            get {
                return ResourceManager.GetString("Help_Time", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Guide.
        /// </summary>
        public static string Help_Title {
            get {
                return ResourceManager.GetString("Help_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigned user.
        /// </summary>
        public static string Help_User {
            get {
                return ResourceManager.GetString("Help_User", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to WhatsApp.
        /// </summary>
        public static string Help_WhatsApp {
            get {
                return ResourceManager.GetString("Help_WhatsApp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Windows.
        /// </summary>
        public static string Help_Windows {
            get {
                return ResourceManager.GetString("Help_Windows", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Image files|*.jpg;*.jpeg;*.png;*.webp|All files|*.*.
        /// </summary>
        public static string Img_Filter {
            get {
                return ResourceManager.GetString("Img_Filter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No image.
        /// </summary>
        public static string Img_None {
            get {
                return ResourceManager.GetString("Img_None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pick image.
        /// </summary>
        public static string Img_Pick {
            get {
                return ResourceManager.GetString("Img_Pick", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove.
        /// </summary>
        public static string Img_Remove {
            get {
                return ResourceManager.GetString("Img_Remove", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Image removed — save to apply.
        /// </summary>
        public static string Img_Removed {
            get {
                return ResourceManager.GetString("Img_Removed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save the item first, then attach an image.
        /// </summary>
        public static string Img_SaveFirst {
            get {
                return ResourceManager.GetString("Img_SaveFirst", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attach image.
        /// </summary>
        public static string Img_Title {
            get {
                return ResourceManager.GetString("Img_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to That image is over {0} MB.
        /// </summary>
        public static string Img_TooLarge {
            get {
                return ResourceManager.GetString("Img_TooLarge", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Couldn&apos;t read that file.
        /// </summary>
        public static string Img_Unreadable {
            get {
                return ResourceManager.GetString("Img_Unreadable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Image attached — save to keep it.
        /// </summary>
        public static string Img_Uploaded {
            get {
                return ResourceManager.GetString("Img_Uploaded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backspace.
        /// </summary>
        public static string Key_Backspace {
            get {
                return ResourceManager.GetString("Key_Backspace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear.
        /// </summary>
        public static string Key_Clear {
            get {
                return ResourceManager.GetString("Key_Clear", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kitchen note.
        /// </summary>
        public static string Kitchen_Note {
            get {
                return ResourceManager.GetString("Kitchen_Note", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The kitchen ticket was not printed. The order is saved. Print the kitchen ticket before cooking if needed..
        /// </summary>
        public static string Kitchen_TicketTitle {
            get {
                return ResourceManager.GetString("Kitchen_TicketTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This POS channel is blocked under your contract. Contact support..
        /// </summary>
        public static string LicState_ChannelNotAllowed {
            get {
                return ResourceManager.GetString("LicState_ChannelNotAllowed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The device clock looks wrong (clock tamper). Check date &amp; time..
        /// </summary>
        public static string LicState_ClockTampered {
            get {
                return ResourceManager.GetString("LicState_ClockTampered", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence expired. Contact support..
        /// </summary>
        public static string LicState_Expired {
            get {
                return ResourceManager.GetString("LicState_Expired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This PC is not matching the licence. = mismatch = Contact support..
        /// </summary>
        public static string LicState_HardwareMismatch {
            get {
                return ResourceManager.GetString("LicState_HardwareMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence invalid. Contact support..
        /// </summary>
        public static string LicState_Invalid {
            get {
                return ResourceManager.GetString("LicState_Invalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence expired — renew or ask the terminal owner..
        /// </summary>
        public static string LicState_LeaseExpired {
            get {
                return ResourceManager.GetString("LicState_LeaseExpired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence not activated. Please activate with the activation key..
        /// </summary>
        public static string LicState_NotActivated {
            get {
                return ResourceManager.GetString("LicState_NotActivated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence revoked. Contact support..
        /// </summary>
        public static string LicState_Revoked {
            get {
                return ResourceManager.GetString("LicState_Revoked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A suspicious clock rollback was detected. Check date &amp; time..
        /// </summary>
        public static string LicState_Rollback {
            get {
                return ResourceManager.GetString("LicState_Rollback", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence suspended. Contact support..
        /// </summary>
        public static string LicState_Suspended {
            get {
                return ResourceManager.GetString("LicState_Suspended", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update access expired. The centre works offline..
        /// </summary>
        public static string LicState_UpdateNotEntitled {
            get {
                return ResourceManager.GetString("LicState_UpdateNotEntitled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The licence USB key is missing..
        /// </summary>
        public static string LicState_UsbKeyMissing {
            get {
                return ResourceManager.GetString("LicState_UsbKeyMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence valid..
        /// </summary>
        public static string LicState_Valid {
            get {
                return ResourceManager.GetString("LicState_Valid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence valid — note the message below..
        /// </summary>
        public static string LicState_ValidWithWarnings {
            get {
                return ResourceManager.GetString("LicState_ValidWithWarnings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Activate.
        /// </summary>
        public static string Lic_Activate {
            get {
                return ResourceManager.GetString("Lic_Activate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter the activation key your reseller gave you. This PC will be bound to this locked licence..
        /// </summary>
        public static string Lic_ActivateHint {
            get {
                return ResourceManager.GetString("Lic_ActivateHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence activation.
        /// </summary>
        public static string Lic_ActivateTitle {
            get {
                return ResourceManager.GetString("Lic_ActivateTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence activated..
        /// </summary>
        public static string Lic_Activated {
            get {
                return ResourceManager.GetString("Lic_Activated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Updates locked.
        /// </summary>
        public static string Lic_BandLocked {
            get {
                return ResourceManager.GetString("Lic_BandLocked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Updates limited.
        /// </summary>
        public static string Lic_BandRestricted {
            get {
                return ResourceManager.GetString("Lic_BandRestricted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Updates expiring.
        /// </summary>
        public static string Lic_BandWarning {
            get {
                return ResourceManager.GetString("Lic_BandWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checked.
        /// </summary>
        public static string Lic_CheckedAt {
            get {
                return ResourceManager.GetString("Lic_CheckedAt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Days left.
        /// </summary>
        public static string Lic_DaysLeft {
            get {
                return ResourceManager.GetString("Lic_DaysLeft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edition.
        /// </summary>
        public static string Lic_Edition {
            get {
                return ResourceManager.GetString("Lic_Edition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Expired.
        /// </summary>
        public static string Lic_Expired {
            get {
                return ResourceManager.GetString("Lic_Expired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence expires.
        /// </summary>
        public static string Lic_Expires {
            get {
                return ResourceManager.GetString("Lic_Expires", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This activation key is invalid or points to another company..
        /// </summary>
        public static string Lic_KeyInvalid {
            get {
                return ResourceManager.GetString("Lic_KeyInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lease.
        /// </summary>
        public static string Lic_Lease {
            get {
                return ResourceManager.GetString("Lic_Lease", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mode.
        /// </summary>
        public static string Lic_Mode {
            get {
                return ResourceManager.GetString("Lic_Mode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Development.
        /// </summary>
        public static string Lic_ModeDevelopment {
            get {
                return ResourceManager.GetString("Lic_ModeDevelopment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Off.
        /// </summary>
        public static string Lic_ModuleOff {
            get {
                return ResourceManager.GetString("Lic_ModuleOff", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to On.
        /// </summary>
        public static string Lic_ModuleOn {
            get {
                return ResourceManager.GetString("Lic_ModuleOn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Modules.
        /// </summary>
        public static string Lic_Modules {
            get {
                return ResourceManager.GetString("Lic_Modules", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No expiry.
        /// </summary>
        public static string Lic_NoExpiry {
            get {
                return ResourceManager.GetString("Lic_NoExpiry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Offline licence applied..
        /// </summary>
        public static string Lic_OfflineApplied {
            get {
                return ResourceManager.GetString("Lic_OfflineApplied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Apply.
        /// </summary>
        public static string Lic_OfflineApply {
            get {
                return ResourceManager.GetString("Lic_OfflineApply", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create response.
        /// </summary>
        public static string Lic_OfflineCreate {
            get {
                return ResourceManager.GetString("Lic_OfflineCreate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Days.
        /// </summary>
        public static string Lic_OfflineDays {
            get {
                return ResourceManager.GetString("Lic_OfflineDays", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to If this PC has no internet, copy the machine code to a device that has internet and enter the returned licence code below..
        /// </summary>
        public static string Lic_OfflineInfo {
            get {
                return ResourceManager.GetString("Lic_OfflineInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Offline activation.
        /// </summary>
        public static string Lic_OfflineTitle {
            get {
                return ResourceManager.GetString("Lic_OfflineTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The licence code is too long for the QR code. Enter it manually..
        /// </summary>
        public static string Lic_QrTooLong {
            get {
                return ResourceManager.GetString("Lic_QrTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Read only.
        /// </summary>
        public static string Lic_ReadOnly {
            get {
                return ResourceManager.GetString("Lic_ReadOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Refresh.
        /// </summary>
        public static string Lic_Refresh {
            get {
                return ResourceManager.GetString("Lic_Refresh", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence status refreshed..
        /// </summary>
        public static string Lic_Refreshed {
            get {
                return ResourceManager.GetString("Lic_Refreshed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} remaining.
        /// </summary>
        public static string Lic_Remaining {
            get {
                return ResourceManager.GetString("Lic_Remaining", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Response code.
        /// </summary>
        public static string Lic_Response {
            get {
                return ResourceManager.GetString("Lic_Response", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter the licence code you received..
        /// </summary>
        public static string Lic_ResponseRequired {
            get {
                return ResourceManager.GetString("Lic_ResponseRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Locked licence.
        /// </summary>
        public static string Lic_Serial {
            get {
                return ResourceManager.GetString("Lic_Serial", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Activation key.
        /// </summary>
        public static string Lic_ShortCode {
            get {
                return ResourceManager.GetString("Lic_ShortCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to State.
        /// </summary>
        public static string Lic_State {
            get {
                return ResourceManager.GetString("Lic_State", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tenant.
        /// </summary>
        public static string Lic_Tenant {
            get {
                return ResourceManager.GetString("Lic_Tenant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Devices.
        /// </summary>
        public static string Lic_Terminals {
            get {
                return ResourceManager.GetString("Lic_Terminals", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Devices (install seats).
        /// </summary>
        public static string Lic_TerminalsLabel {
            get {
                return ResourceManager.GetString("Lic_TerminalsLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Licence status.
        /// </summary>
        public static string Lic_Title {
            get {
                return ResourceManager.GetString("Lic_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type.
        /// </summary>
        public static string Lic_Type {
            get {
                return ResourceManager.GetString("Lic_Type", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warnings.
        /// </summary>
        public static string Lic_Warnings {
            get {
                return ResourceManager.GetString("Lic_Warnings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Added.
        /// </summary>
        public static string LineStatus_Added {
            get {
                return ResourceManager.GetString("LineStatus_Added", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preparing.
        /// </summary>
        public static string LineStatus_Preparing {
            get {
                return ResourceManager.GetString("LineStatus_Preparing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ready.
        /// </summary>
        public static string LineStatus_Ready {
            get {
                return ResourceManager.GetString("LineStatus_Ready", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sent to kitchen.
        /// </summary>
        public static string LineStatus_SentToKitchen {
            get {
                return ResourceManager.GetString("LineStatus_SentToKitchen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Served.
        /// </summary>
        public static string LineStatus_Served {
            get {
                return ResourceManager.GetString("LineStatus_Served", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voided.
        /// </summary>
        public static string LineStatus_Voided {
            get {
                return ResourceManager.GetString("LineStatus_Voided", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to comp.
        /// </summary>
        public static string Line_Comp {
            get {
                return ResourceManager.GetString("Line_Comp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to guest.
        /// </summary>
        public static string Line_Guest {
            get {
                return ResourceManager.GetString("Line_Guest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to new.
        /// </summary>
        public static string Line_New {
            get {
                return ResourceManager.GetString("Line_New", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to settled.
        /// </summary>
        public static string Line_Settled {
            get {
                return ResourceManager.GetString("Line_Settled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to void.
        /// </summary>
        public static string Line_Voided {
            get {
                return ResourceManager.GetString("Line_Voided", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Screen locked.
        /// </summary>
        public static string Lock_Title {
            get {
                return ResourceManager.GetString("Lock_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unlock.
        /// </summary>
        public static string Lock_Unlock {
            get {
                return ResourceManager.GetString("Lock_Unlock", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open POS.
        /// </summary>
        public static string Login_Button {
            get {
                return ResourceManager.GetString("Login_Button", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fix server &amp; connection.
        /// </summary>
        public static string Login_FixConnection {
            get {
                return ResourceManager.GetString("Login_FixConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This computer.
        /// </summary>
        public static string Login_Device {
            get {
                return ResourceManager.GetString("Login_Device", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PIN.
        /// </summary>
        public static string Login_PinOnly {
            get {
                return ResourceManager.GetString("Login_PinOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select a user first, or at least enter a complete PIN..
        /// </summary>
        public static string Login_PinSelectFirst {
            get {
                return ResourceManager.GetString("Login_PinSelectFirst", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select a user, enter a PIN.
        /// </summary>
        public static string Login_SelectUser {
            get {
                return ResourceManager.GetString("Login_SelectUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sign in.
        /// </summary>
        public static string Login_Title {
            get {
                return ResourceManager.GetString("Login_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Approval for accounts over {0} balance.
        /// </summary>
        public static string Loy_ApprovalThreshold {
            get {
                return ResourceManager.GetString("Loy_ApprovalThreshold", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Balance.
        /// </summary>
        public static string Loy_Balance {
            get {
                return ResourceManager.GetString("Loy_Balance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter the owner PIN, or press Enter to ask via WhatsApp..
        /// </summary>
        public static string Loy_CloudPinHint {
            get {
                return ResourceManager.GetString("Loy_CloudPinHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Owner approval.
        /// </summary>
        public static string Loy_CloudPinTitle {
            get {
                return ResourceManager.GetString("Loy_CloudPinTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Will be available when online..
        /// </summary>
        public static string Loy_Completed {
            get {
                return ResourceManager.GetString("Loy_Completed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loyalty disabled on this PC..
        /// </summary>
        public static string Loy_Disabled {
            get {
                return ResourceManager.GetString("Loy_Disabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Couldn&apos;t record the earn: {0}.
        /// </summary>
        public static string Loy_EarnFailed {
            get {
                return ResourceManager.GetString("Loy_EarnFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scan, or enter the card number / phone..
        /// </summary>
        public static string Loy_EarnHint {
            get {
                return ResourceManager.GetString("Loy_EarnHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Earn points.
        /// </summary>
        public static string Loy_EarnTitle {
            get {
                return ResourceManager.GetString("Loy_EarnTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Earned +{0}.
        /// </summary>
        public static string Loy_Earned {
            get {
                return ResourceManager.GetString("Loy_Earned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Expired — try again..
        /// </summary>
        public static string Loy_Expired {
            get {
                return ResourceManager.GetString("Loy_Expired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Couldn&apos;t reach the loyalty service: {0}.
        /// </summary>
        public static string Loy_Failed {
            get {
                return ResourceManager.GetString("Loy_Failed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This PC is validating balances against the last synced data..
        /// </summary>
        public static string Loy_BalanceOtherLocation {
            get {
                return ResourceManager.GetString("Loy_BalanceOtherLocation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This PC is validating rewards against the last synced data..
        /// </summary>
        public static string Loy_RewardOtherLocation {
            get {
                return ResourceManager.GetString("Loy_RewardOtherLocation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reward unlocked — tap Redeem on the cart..
        /// </summary>
        public static string Loy_RewardUnlocked {
            get {
                return ResourceManager.GetString("Loy_RewardUnlocked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not enough points for this reward..
        /// </summary>
        public static string Loy_InsufficientBalance {
            get {
                return ResourceManager.GetString("Loy_InsufficientBalance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Look up.
        /// </summary>
        public static string Loy_Lookup {
            get {
                return ResourceManager.GetString("Loy_Lookup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Member.
        /// </summary>
        public static string Loy_Member {
            get {
                return ResourceManager.GetString("Loy_Member", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Offline — earns will post when connected..
        /// </summary>
        public static string Loy_Offline {
            get {
                return ResourceManager.GetString("Loy_Offline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Share this code with the owner. This PC will record it when authorized..
        /// </summary>
        public static string Loy_PendingBody {
            get {
                return ResourceManager.GetString("Loy_PendingBody", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Expires in {0}s.
        /// </summary>
        public static string Loy_PendingCountdown {
            get {
                return ResourceManager.GetString("Loy_PendingCountdown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Waiting for owner.
        /// </summary>
        public static string Loy_PendingTitle {
            get {
                return ResourceManager.GetString("Loy_PendingTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Points.
        /// </summary>
        public static string Loy_Points {
            get {
                return ResourceManager.GetString("Loy_Points", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Redeem.
        /// </summary>
        public static string Loy_Redeem {
            get {
                return ResourceManager.GetString("Loy_Redeem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Couldn&apos;t record the redeem: {0}.
        /// </summary>
        public static string Loy_Redeemed {
            get {
                return ResourceManager.GetString("Loy_Redeemed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rejected — points not redeemed..
        /// </summary>
        public static string Loy_Rejected {
            get {
                return ResourceManager.GetString("Loy_Rejected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reward code.
        /// </summary>
        public static string Loy_RewardCode {
            get {
                return ResourceManager.GetString("Loy_RewardCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rewards.
        /// </summary>
        public static string Loy_Rewards {
            get {
                return ResourceManager.GetString("Loy_Rewards", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scan the member&apos;s loyalty code with the scanner, or type the card number / phone..
        /// </summary>
        public static string Loy_ScanHint {
            get {
                return ResourceManager.GetString("Loy_ScanHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loyalty.
        /// </summary>
        public static string Loy_ScanTitle {
            get {
                return ResourceManager.GetString("Loy_ScanTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stop waiting.
        /// </summary>
        public static string Loy_StopWaiting {
            get {
                return ResourceManager.GetString("Loy_StopWaiting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stopped waiting..
        /// </summary>
        public static string Loy_StoppedWaiting {
            get {
                return ResourceManager.GetString("Loy_StoppedWaiting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Code expired — ask the customer to regenerate it..
        /// </summary>
        public static string Loy_TokenExpired {
            get {
                return ResourceManager.GetString("Loy_TokenExpired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to That code couldn&apos;t be read — ask the customer for a new one..
        /// </summary>
        public static string Loy_TokenInvalid {
            get {
                return ResourceManager.GetString("Loy_TokenInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to That code has already been used..
        /// </summary>
        public static string Loy_TokenUsed {
            get {
                return ResourceManager.GetString("Loy_TokenUsed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Code valid until {0}.
        /// </summary>
        public static string Loy_TokenValidUntil {
            get {
                return ResourceManager.GetString("Loy_TokenValidUntil", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to That code is issued at another restaurant..
        /// </summary>
        public static string Loy_TokenWrongTenant {
            get {
                return ResourceManager.GetString("Loy_TokenWrongTenant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Transaction not found..
        /// </summary>
        public static string Loy_TxNotFound {
            get {
                return ResourceManager.GetString("Loy_TxNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loyalty isn&apos;t available on this device right now..
        /// </summary>
        public static string Loy_Unavailable {
            get {
                return ResourceManager.GetString("Loy_Unavailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not allowed to void that transaction..
        /// </summary>
        public static string Loy_VoidDenied {
            get {
                return ResourceManager.GetString("Loy_VoidDenied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Void loyalty transaction.
        /// </summary>
        public static string Loy_VoidTitle {
            get {
                return ResourceManager.GetString("Loy_VoidTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voided — points restored..
        /// </summary>
        public static string Loy_Voided {
            get {
                return ResourceManager.GetString("Loy_Voided", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add option group.
        /// </summary>
        public static string Mgr_AddOption {
            get {
                return ResourceManager.GetString("Mgr_AddOption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add portion.
        /// </summary>
        public static string Mgr_AddPortion {
            get {
                return ResourceManager.GetString("Mgr_AddPortion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to At least {0} must be selected.
        /// </summary>
        public static string Mgr_AtLeast {
            get {
                return ResourceManager.GetString("Mgr_AtLeast", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Group.
        /// </summary>
        public static string Mgr_Group {
            get {
                return ResourceManager.GetString("Mgr_Group", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Options offered for this product.
        /// </summary>
        public static string Mgr_GroupDetail {
            get {
                return ResourceManager.GetString("Mgr_GroupDetail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Maximum.
        /// </summary>
        public static string Mgr_Max {
            get {
                return ResourceManager.GetString("Mgr_Max", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimum.
        /// </summary>
        public static string Mgr_Min {
            get {
                return ResourceManager.GetString("Mgr_Min", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to At least one modifier must be selected.
        /// </summary>
        public static string Mgr_ModifiersRequired {
            get {
                return ResourceManager.GetString("Mgr_ModifiersRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New product.
        /// </summary>
        public static string Mgr_New {
            get {
                return ResourceManager.GetString("Mgr_New", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Optional.
        /// </summary>
        public static string Mgr_Optional {
            get {
                return ResourceManager.GetString("Mgr_Optional", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Options.
        /// </summary>
        public static string Mgr_Options {
            get {
                return ResourceManager.GetString("Mgr_Options", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extras &amp; modifiers.
        /// </summary>
        public static string Mgr_OptionsHeader {
            get {
                return ResourceManager.GetString("Mgr_OptionsHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A portion name already exists.
        /// </summary>
        public static string Mgr_PortionDuplicate {
            get {
                return ResourceManager.GetString("Mgr_PortionDuplicate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Portion price is not valid.
        /// </summary>
        public static string Mgr_PortionPriceInvalid {
            get {
                return ResourceManager.GetString("Mgr_PortionPriceInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Portions &amp; sizes.
        /// </summary>
        public static string Mgr_Portions {
            get {
                return ResourceManager.GetString("Mgr_Portions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to e.g. Small +15, Large +30.
        /// </summary>
        public static string Mgr_PortionsHint {
            get {
                return ResourceManager.GetString("Mgr_PortionsHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Price is not valid.
        /// </summary>
        public static string Mgr_PriceInvalid {
            get {
                return ResourceManager.GetString("Mgr_PriceInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The price shown in the POS window.
        /// </summary>
        public static string Mgr_PriceTip {
            get {
                return ResourceManager.GetString("Mgr_PriceTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Product groups.
        /// </summary>
        public static string Mgr_ProductGroups {
            get {
                return ResourceManager.GetString("Mgr_ProductGroups", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Range.
        /// </summary>
        public static string Mgr_Range {
            get {
                return ResourceManager.GetString("Mgr_Range", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Maximum must be at least the minimum.
        /// </summary>
        public static string Mgr_RangeHint {
            get {
                return ResourceManager.GetString("Mgr_RangeHint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selection limits are not valid.
        /// </summary>
        public static string Mgr_RangeInvalid {
            get {
                return ResourceManager.GetString("Mgr_RangeInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Manage product.
        /// </summary>
        public static string Mgr_Title {
            get {
                return ResourceManager.GetString("Mgr_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to extra.
        /// </summary>
        public static string Mod_Extra {
            get {
                return ResourceManager.GetString("Mod_Extra", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to option.
        /// </summary>
        public static string Mod_Option {
            get {
                return ResourceManager.GetString("Mod_Option", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove from order.
        /// </summary>
        public static string Mod_Remove {
            get {
                return ResourceManager.GetString("Mod_Remove", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Admin.
        /// </summary>
        public static string Nav_Admin {
            get {
                return ResourceManager.GetString("Nav_Admin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cash.
        /// </summary>
        public static string Nav_Cash {
            get {
                return ResourceManager.GetString("Nav_Cash", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delivery.
        /// </summary>
        public static string Nav_Delivery {
            get {
                return ResourceManager.GetString("Nav_Delivery", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Floor.
        /// </summary>
        public static string Nav_Floor {
            get {
                return ResourceManager.GetString("Nav_Floor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reports.
        /// </summary>
        public static string Nav_Reports {
            get {
                return ResourceManager.GetString("Nav_Reports", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stock.
        /// </summary>
        public static string Nav_Stock {
            get {
                return ResourceManager.GetString("Nav_Stock", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Live and incoming stock — what is on your shelves and what is on its way..
        /// </summary>
        public static string Nav_StockTip {
            get {
                return ResourceManager.GetString("Nav_StockTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Switch user.
        /// </summary>
        public static string Nav_SwitchUser {
            get {
                return ResourceManager.GetString("Nav_SwitchUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Toggle theme.
        /// </summary>
        public static string Nav_Theme {
            get {
                return ResourceManager.GetString("Nav_Theme", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sync restored — {0} queued change(s) sent..
        /// </summary>
        public static string Net_Replayed {
            get {
                return ResourceManager.GetString("Net_Replayed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connection dropped — trying again in {0} minute(s)..
        /// </summary>
        public static string Net_Retrying {
            get {
                return ResourceManager.GetString("Net_Retrying", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Got it.
        /// </summary>
        public static string Ntf_Ack {
            get {
                return ResourceManager.GetString("Ntf_Ack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Couldn&apos;t mark that as done — check the connection..
        /// </summary>
        public static string Ntf_AckFailed {
            get {
                return ResourceManager.GetString("Ntf_AckFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Database backup.
        /// </summary>
        public static string Ntf_Backup {
            get {
                return ResourceManager.GetString("Ntf_Backup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This terminal&apos;s secure-connection certificate needs attention. Call support if payments or syncs start failing..
        /// </summary>
        public static string Ntf_CloudCert {
            get {
                return ResourceManager.GetString("Ntf_CloudCert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rider declined this order.
        /// </summary>
        public static string Ntf_DeliveryRejected {
            get {
                return ResourceManager.GetString("Ntf_DeliveryRejected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delivery rejected.
        /// </summary>
        public static string Ntf_DeliveryRejectedTitle {
            get {
                return ResourceManager.GetString("Ntf_DeliveryRejectedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hide.
        /// </summary>
        public static string Ntf_Hide {
            get {
                return ResourceManager.GetString("Ntf_Hide", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A new menu version is available — Admin → Menu package..
        /// </summary>
        public static string Ntf_MenuPackage {
            get {
                return ResourceManager.GetString("Ntf_MenuPackage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open the Stock tab to review it.
        /// </summary>
        public static string Ntf_OpenBranch {
            get {
                return ResourceManager.GetString("Ntf_OpenBranch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Review stock.
        /// </summary>
        public static string Ntf_OpenStock {
            get {
                return ResourceManager.GetString("Ntf_OpenStock", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Couldn&apos;t send device info to the cloud — check the connection..
        /// </summary>
        public static string Ntf_RelayStuck {
            get {
                return ResourceManager.GetString("Ntf_RelayStuck", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Offline — device info will send once back online..
        /// </summary>
        public static string Ntf_RelayStuckOffline {
            get {
                return ResourceManager.GetString("Ntf_RelayStuckOffline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} stock items fell below reorder level.
        /// </summary>
        public static string Ntf_StockMany {
            get {
                return ResourceManager.GetString("Ntf_StockMany", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} fell below its reorder level.
        /// </summary>
        public static string Ntf_StockOne {
            get {
                return ResourceManager.GetString("Ntf_StockOne", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Low stock.
        /// </summary>
        public static string Ntf_StockTitle {
            get {
                return ResourceManager.GetString("Ntf_StockTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to elapsed.
        /// </summary>
        public static string Okc_Elapsed {
            get {
                return ResourceManager.GetString("Okc_Elapsed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Present the card on the terminal, insert it, or swipe..
        /// </summary>
        public static string Okc_WaitCard {
            get {
                return ResourceManager.GetString("Okc_WaitCard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Waiting for the terminal.
        /// </summary>
        public static string Okc_WaitNote {
            get {
                return ResourceManager.GetString("Okc_WaitNote", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Terminal messages.
        /// </summary>
        public static string Okc_WaitReceipt {
            get {
                return ResourceManager.GetString("Okc_WaitReceipt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Insert / tap the card.
        /// </summary>
        public static string Okc_WaitTitle {
            get {
                return ResourceManager.GetString("Okc_WaitTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add.
        /// </summary>
        public static string Options_Add {
            get {
                return ResourceManager.GetString("Options_Add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select at least {0}.
        /// </summary>
        public static string Options_AtLeast {
            get {
                return ResourceManager.GetString("Options_AtLeast", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select exactly {0}.
        /// </summary>
        public static string Options_Exactly {
            get {
                return ResourceManager.GetString("Options_Exactly", resourceCulture);
            }
        }
    }
}
