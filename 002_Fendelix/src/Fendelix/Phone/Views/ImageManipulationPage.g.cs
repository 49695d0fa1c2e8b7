namespace Fendelix.Phone.Views {
    
    
    public partial class ImageManipulationPage : PopupPhoneApplicationPage {
        internal System.Windows.Controls.Grid LayoutRoot;
        internal System.Windows.Controls.Image canvas;
        internal Microsoft.Phone.Shell.ApplicationBarIconButton btnRotateLeft;
        internal Microsoft.Phone.Shell.ApplicationBarIconButton btnAccept;
        internal Microsoft.Phone.Shell.ApplicationBarIconButton btnCancel;
        internal Microsoft.Phone.Shell.ApplicationBarIconButton btnRotateRight;
        private bool _contentLoaded = false;
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/Fendelix.Phone;component/Views/ImageManipulationPage.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.canvas = ((System.Windows.Controls.Image)(this.FindName("canvas")));
            this.btnRotateLeft = ((Microsoft.Phone.Shell.ApplicationBarIconButton)(this.FindName("btnRotateLeft")));
            this.btnAccept = ((Microsoft.Phone.Shell.ApplicationBarIconButton)(this.FindName("btnAccept")));
            this.btnCancel = ((Microsoft.Phone.Shell.ApplicationBarIconButton)(this.FindName("btnCancel")));
            this.btnRotateRight = ((Microsoft.Phone.Shell.ApplicationBarIconButton)(this.FindName("btnRotateRight")));
        }
    }
}
