/*
 * Builds a fixed 96×96 composite portrait for a group from up to nine thumbnails laid out in a
 * grid. Four or fewer images use a 2×2 grid, and more use 3×3. A null entry shows the shared
 * default contact thumbnail instead. The constructor places each image on a canvas by margin
 * offsets and replaces the control's content with that canvas.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace Fendelix.Phone.Views
{
    public partial class GroupPortraitControl : UserControl
    {

        /// <summary>
        /// Static, so every portrait shares one default-thumbnail image instead of loading it per
        /// control.
        /// </summary>
        static BitmapImage DefaultProfileThumb = new BitmapImage(new Uri("/ContactDefault/thumb.jpg", UriKind.Relative));

        public GroupPortraitControl(List<BitmapImage> images)
        {

            InitializeComponent();

            Canvas innerPanel = new Canvas();
            innerPanel.Width = 96;
            innerPanel.Height = 96;
            int gutterSize = 4;

            Content = innerPanel;

            int rows = 3;
            int columns = 3;

            // The layout is chosen by count. With 4 or fewer images, a 2×2 grid with a 6-pixel
            // gutter is used; with 5 or more, a 3×3 grid with a 4-pixel gutter. Only the first
            // rows×columns images are shown, so any beyond nine are dropped.
            if (images.Count <= 4)
            {
                gutterSize = 6;
                rows = 2;
                columns = 2;
            }

            // The gutters are subtracted before dividing. For 2×2: (96 - 6) / 2 = 45 pixels per
            // tile. For 3×3: (96 - 2×4) / 3 ≈ 29.33 pixels.
            Size tileSize = new Size(((innerPanel.Width - ((columns - 1) * gutterSize)) / columns), ((innerPanel.Height - ((rows - 1) * gutterSize)) / rows));

            double left = 0;
            double top = 0;

            int imgCount = 0;

            for (int row = 0; row < rows; row++)
            {

                left = 0;

                for (int col = 0; col < columns; col++)
                {

                    // When the images run out, this break ends only the current row. Each later
                    // row breaks at once, so an empty list gives an empty canvas.
                    if (imgCount >= images.Count)
                    {
                        break;
                    }

                    System.Windows.Controls.Image image = new System.Windows.Controls.Image();

                    if (images[imgCount] == null)
                    {
                        image.Source = DefaultProfileThumb;
                    }
                    else
                    {
                        image.Source = images[imgCount];
                    }
                    image.Width = tileSize.Width;
                    image.Height = tileSize.Height;
                    // The left and top margins act as the tile's offset from the canvas's top-left
                    // corner; left is reset to 0 at the start of each row.
                    image.Margin = new Thickness(left, top, 0, 0);

                    innerPanel.Children.Add(image);

                    // Each step moves one tile plus one gutter. In a 2×2 grid, the second column
                    // starts at 45 + 6 = 51.
                    left += tileSize.Width + gutterSize;

                    imgCount += 1;

                }

                top += tileSize.Height + gutterSize;

            }


        }


    }
}
