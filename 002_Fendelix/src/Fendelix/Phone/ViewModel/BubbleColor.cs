/*
 * Defines the bubble looks as six fixed presets, each built from a packed 24-bit fill colour and a
 * darker shadow colour; five of them are offered as choices. The current choice is read lazily
 * from the saved application setting by title and then kept in a static field. Setting it replaces
 * that field and empties the main view model's in-memory bitmap cache. A separate list of three
 * older options carries its own Color1, Color2 and BorderColor values.
 */
using System;
using System.Windows.Media;
using System.Collections.Generic;
using Fendelix.Phone.Core.Storage;

namespace Fendelix.Phone.ViewModel
{
    /// <summary>
    /// Data model representing a look for our message bubbles
    /// </summary>
    public class BubbleColor
    {
        /// <summary>
        /// Each int packs red, green and blue as 0xRRGGBB; the first is the fill, the second the
        /// shadow.
        /// </summary>
        public static readonly BubbleColor Blue = new BubbleColor("Blue", 0x85D6F5, 0x69ABF9);
        public static readonly BubbleColor Green = new BubbleColor("Green", 0xC2E26D, 0x8EC24B);
        public static readonly BubbleColor Yellow = new BubbleColor("Yellow", 0xFFF070, 0xFFCA58);
        public static readonly BubbleColor Pink = new BubbleColor("Pink", 0xFFABC3, 0xFF62B3);
        public static readonly BubbleColor Purple = new BubbleColor("Purple", 0xE5BCFF, 0xDE6BFF);
        /// <summary>
        /// Silver is built like the others but is left out of m_AvailableColors, so AvailableColors
        /// and the saved-setting lookup never yield it.
        /// </summary>
        public static readonly BubbleColor Silver = new BubbleColor("Silver", 0xCDD7DC, 0xAAB8BF);

        /// <summary>
        /// Index 0, Green, is the fallback for CurrentColor. Static initialisers run in textual
        /// order, so every preset named here already exists.
        /// </summary>
        static BubbleColor[] m_AvailableColors = new BubbleColor[] { Green, Blue, Yellow, Pink, Purple };
        private static BubbleColor m_CurrentColor;

        public static ICollection<BubbleColor> AvailableColors
        {
            get { return m_AvailableColors; }
        }

        public static BubbleColor CurrentColor
        {
            get
            {
                // The setting is read only while the field is null, so after the first read or a
                // set the stored value is no longer consulted.
                if (m_CurrentColor == null)
                {
                    string name = FileSystemStorage.LoadSetting(FileSystemStorage.Setting.Application_BubbleColor) as string;
                    // An unknown or missing saved title finds no match, and the next lines then
                    // fall back to the first option, Green.
                    m_CurrentColor = Array.Find(m_AvailableColors, (x) => x.Title.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (m_CurrentColor == null)
                        m_CurrentColor = m_AvailableColors[0];

                }
                return m_CurrentColor;
            }
            set
            {
                m_CurrentColor = value;
                // The cache is emptied on every set, even when the same colour is assigned again.
                MainViewModel.InMemoryBitmapCache.Clear();
            }
        }

        public BubbleColor() { }
        /// <summary>
        /// The display title comes from the string resource keyed "Color_" plus the title, e.g.
        /// "Color_Blue"; Title keeps the raw name that CurrentColor matches.
        /// </summary>
        public BubbleColor(string title, int color, int shadow)
        {
            DisplayTitle = StaticResources.GetString("Color_" + title);
            Title = title;

            // Each byte is masked and shifted down, with alpha fixed at 255: 0x85D6F5 gives red
            // 0x85 (133), green 0xD6 (214) and blue 0xF5 (245). Bits above the low 24 are ignored.
            Background = Color.FromArgb(0xFF, (byte)((color & 0xFF0000) >> 16), (byte)((color & 0x00FF00) >> 8), (byte)((color & 0x0000FF)));
            Shadow = Color.FromArgb(0xFF, (byte)((shadow & 0xFF0000) >> 16), (byte)((shadow & 0x00FF00) >> 8), (byte)((shadow & 0x0000FF)));
            BorderColor = Shadow;
        }

        public string DisplayTitle { get; private set; }
        public string Title { get; private set; }

        public Brush ShadowBrush
        {
            get { return new SolidColorBrush(Shadow); }
        }

        public Brush BackgroundBrush
        {
            get { return new SolidColorBrush(Background); }
        }

        /// <summary>
        /// A swatch of the colour's darker tone, for the colour picker.
        /// </summary>
        public SolidColorBrush ColorPreview
        {
            get
            {
                return new SolidColorBrush(ToArgb());
            }
        }

        /// <summary>
        /// In this class only the ColorOptions entries assign Color1 and Color2; presets leave them
        /// at default(Color).
        /// </summary>
        public Color Color1;

        public Color Color2;

        public Color BorderColor;

        /// <summary>
        /// Copies the border's red, green and blue and forces alpha to 255, so any transparency in
        /// BorderColor is dropped.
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

        /// <summary>
        /// The earlier three-colour palette. The colour picker and CurrentColor use AvailableColors,
        /// whose entries also carry the fill and shadow the bubbles draw with.
        /// </summary>
        public static List<BubbleColor> ColorOptions
        {
            get
            {
                if (m_ColorOptions == null)
                {
                    m_ColorOptions = new List<BubbleColor>();

                    // These entries use the parameterless constructor, so DisplayTitle stays null
                    // and Background and Shadow keep default(Color).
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

        public Color Background { get; private set; }
        public Color Shadow { get; private set; }
    }
}
