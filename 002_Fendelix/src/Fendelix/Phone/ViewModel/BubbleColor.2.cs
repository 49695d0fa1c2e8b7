using System;
using System.Collections.Generic;
using Fendelix.Phone.Core.Storage;
using System.Windows.Media;

namespace Fendelix.Phone.ViewModel
{
    /// <summary>
    /// Data model representing a look for our message bubbles
    /// </summary>
    public class BubbleColor
    {
        private static BubbleColor m_CurrentColor;

        public string Title;

        public SolidColorBrush ColorPreview
        {
            get
            {
                return new SolidColorBrush(ToArgb());
            }
        }

        public Color Color1;

        public Color Color2;

        public Color BorderColor;

        /// <summary>
        /// Builds a fully opaque colour from BorderColor alone; Color1 and Color2 are not used
        /// here.
        /// </summary>
        public Color ToArgb()
        {
            byte a = 255; 
            byte r = BorderColor.R;
            byte g = BorderColor.G;
            byte b = BorderColor.B;
            return Color.FromArgb(a,r, g, b);
        }

        private static List<BubbleColor> m_ColorOptions;

        public static List<BubbleColor> ColorOptions
        {
            get
            {
                // Built once on first access and shared; CurrentColor falls back to the first
                // entry, so GREEN is the default.
                if (m_ColorOptions == null)
                {
                    m_ColorOptions = new List<BubbleColor>();

                    m_ColorOptions.Add( new BubbleColor() { 
                        Color1 = Color.FromArgb(255, 123, 179, 93), 
                        Color2 = Color.FromArgb(255, 117, 160, 88),
                        BorderColor = Color.FromArgb(255,88,122,65),
                        
                        Title = "GREEN" 
                    } );

                    m_ColorOptions.Add(new BubbleColor()
                    {
                        Color1 = Color.FromArgb(255, 62, 184, 225),
                        Color2 = Color.FromArgb(255, 42, 162, 203),
                        BorderColor = Color.FromArgb(255, 51, 136, 176),

                        Title = "BLUE"
                    });

                    m_ColorOptions.Add(new BubbleColor()
                    {
                        Color1 = Color.FromArgb(255, 159, 110, 181),
                        Color2 = Color.FromArgb(255, 135, 78, 154),
                        BorderColor = Color.FromArgb(255, 119, 67, 136),

                        Title = "PURPLE"
                    });



                }
                return m_ColorOptions;
            }
        }

        public static BubbleColor CurrentColor
        {
            get
            {
                if (m_CurrentColor == null)
                {
                    string name = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Message_Color) as string;
                    // An unknown or missing saved title finds no match, and the next lines then
                    // fall back to the first option.
                    m_CurrentColor = ColorOptions.Find((x) => x.Title.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (m_CurrentColor == null)
                        m_CurrentColor = ColorOptions[0];

                }
                return m_CurrentColor;
            }
            set
            {
                m_CurrentColor = value;
                // Cached bitmaps were drawn with the old colour, so they are dropped whenever the
                // colour is set.
                MainViewModel.InMemoryBitmapCache.Clear();
            }
        }
    }
}
