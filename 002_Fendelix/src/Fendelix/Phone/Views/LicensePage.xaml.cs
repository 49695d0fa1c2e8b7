/*
 * Loads the bundled license text and splits it into chunks of at most 1000 characters. Each chunk
 * becomes its own wrapping TextBlock, appended in order to Body.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Text;
using Microsoft.Phone.Shell;

namespace Fendelix.Phone.Views
{
    public partial class LicensePage : PhoneApplicationPage
    {
        public LicensePage()
        {
            InitializeComponent();

            var resource = Application.GetResourceStream(new Uri("/Fendelix.Phone;Component/license.txt", UriKind.RelativeOrAbsolute));
            StreamReader sr = new StreamReader(resource.Stream);

            char[] buffer = new char[1000];

            while (!sr.EndOfStream)
            {
                TextBlock tb = new TextBlock();
                tb.TextWrapping = TextWrapping.Wrap;

                // Read returns the number of characters it actually read, which can be fewer than
                // 1000. Appending only that many keeps leftover characters from the previous chunk
                // out of the text.
                int length = sr.Read(buffer, 0, 1000);
                StringBuilder sb = new StringBuilder();
                sb.Append(buffer, 0, length);

                tb.Text = sb.ToString();

                Body.Items.Add(tb);
            }

            sr.Close();
        }
    }
}
