/*
 * Code-behind for the photo upload popup. It only loads the layout defined in its markup.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Media.Animation;

namespace Fendelix.Phone.Views
{
    public partial class UploadPhotoPopup : UserControl
    {
        public UploadPhotoPopup()
        {
            InitializeComponent();
        }
    }
}
