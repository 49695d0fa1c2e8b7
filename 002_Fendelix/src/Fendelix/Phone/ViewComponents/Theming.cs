/*
 * Supplies theme-dependent brushes, colors, icon URIs and receipt images, deciding light or dark
 * by whether the system PhoneBackgroundBrush is pure black. Icons, brushes and colors are chosen
 * afresh on each read, from fixed colors rather than system ones, except the accent brush. Receipt
 * images are tinted once, on first read, by CreateColorReceipt, which packs the current foreground
 * or accent and background colors and has Colorize blend the grayscale-alpha source image between
 * them; the results stay cached in static fields. The static constructor prepares the untinted
 * source images these caches start from.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

namespace Fendelix.Phone.ViewComponents
{
    //This class is used for theming related functions and information.
    public class Theming
    {
        /// <summary>
        /// Fixed colors for the theme-dependent properties at the end of the class, which pick
        /// between them by IsLightTheme instead of reading system resources.
        /// </summary>
        private static readonly Color WhiteColor = Color.FromArgb(255, 255, 255, 255);
        private static readonly Color DarkGreyColor = Color.FromArgb(255, 31, 31, 31);
        private static readonly Color BlackColor = Color.FromArgb(255, 0, 0, 0);
        private static readonly Color LightGreyColor = Color.FromArgb(255, 165, 165, 165);
        /// <summary>
        /// Single shared brush instances: the brush properties return these same objects on every
        /// read rather than new ones.
        /// </summary>
        private static readonly SolidColorBrush WhiteBrush = new SolidColorBrush(WhiteColor);
        private static readonly SolidColorBrush BlackBrush = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
        private static readonly SolidColorBrush DarkGreyBrush = new SolidColorBrush(DarkGreyColor);
        private static readonly SolidColorBrush LightGreyBrush = new SolidColorBrush(LightGreyColor);

        /// <summary>
        /// Index-parallel with LightThemeIcons: the property for index i reads slot i of both
        /// arrays, so both must keep the same order and the same 15 entries, indices 0 to 14.
        /// </summary>
        private static readonly string[] DarkThemeIcons = new[] 
        {
            "/images/SettingsScreen/notifications_icon.png",
            "/images/SettingsScreen/account_settings_icon.png",
            "/images/SettingsScreen/privacy_icon.png",
            "/images/SettingsScreen/chat_settings_icon.png",
            "/images/SettingsScreen/help_icon.png",
            "/images/Icons/add_contact_icon.png",
            "/images/Icons/appearance_icon.png",
            "/images/Icons/displayedname_icon.png",
            "/images/Icons/peoplemayknow_icon.png",
            "/images/Icons/search_icon.png",
            "/images/Icons/tellafriend_icon.png",
            "/images/Icons/profilepic_icon.png",
            "/images/micro_fendelix_dark.jpg",
            "/images/Icons/addressbook_matching_icon.png",
            "/images/Icons/block_list_icon.png"
        };

        private static readonly string[] LightThemeIcons = new[]
        {
            "/images/SettingsScreen/notifications_iconLight.png",
            "/images/SettingsScreen/account_settings_iconLight.png",
            "/images/SettingsScreen/privacy_iconLight.png",
            "/images/SettingsScreen/chat_settings_iconLight.png",
            "/images/SettingsScreen/help_iconLight.png",
            "/images/Icons/add_contact_iconLight.png",
            "/images/Icons/appearance_iconLight.png",
            "/images/Icons/displayedname_iconLight.png",
            "/images/Icons/peoplemayknow_iconLight.png",
            "/images/Icons/search_iconLight.png",
            "/images/Icons/tellafriend_iconLight.png",
            "/images/Icons/profilepic_iconLight.png",
            "/images/micro_fendelix_light.jpg",
            "/images/Icons/addressbook_matching_iconLight.png",
            "/images/Icons/block_list_iconLight.png"
        };


        /// <summary>
        /// Each icon property builds a new relative Uri on every read, so the file chosen matches
        /// the theme at the moment of that read.
        /// </summary>
        public Uri NotificationsIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[0] : DarkThemeIcons[0], UriKind.Relative); }
        }

        public Uri AccountInfoIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[1] : DarkThemeIcons[1], UriKind.Relative); }
        }

        public Uri PrivacyIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[2] : DarkThemeIcons[2], UriKind.Relative); }
        }

        public Uri ChatSettingsIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[3] : DarkThemeIcons[3], UriKind.Relative); }
        }

        public Uri HelpIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[4] : DarkThemeIcons[4], UriKind.Relative); }
        }

        public Uri AddContactIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[5] : DarkThemeIcons[5], UriKind.Relative); }
        }

        public Uri AppearanceIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[6] : DarkThemeIcons[6], UriKind.Relative); }
        }

        public Uri DisplayedNameIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[7] : DarkThemeIcons[7], UriKind.Relative); }
        }

        public Uri PeopleYouMayKnowIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[8] : DarkThemeIcons[8], UriKind.Relative); }
        }

        public Uri SearchIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[9] : DarkThemeIcons[9], UriKind.Relative); }
        }

        public Uri TellAFriendIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[10] : DarkThemeIcons[10], UriKind.Relative); }
        }

        public Uri ProfilePicIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[11] : DarkThemeIcons[11], UriKind.Relative); }
        }

        public Uri FendelixHeaderIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[12] : DarkThemeIcons[12], UriKind.Relative); }
        }

        public Uri AddressBookMatchingIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[13] : DarkThemeIcons[13], UriKind.Relative); }
        }

        public Uri BlockListIcon
        {
            get { return new Uri(IsLightTheme ? LightThemeIcons[14] : DarkThemeIcons[14], UriKind.Relative); }
        }

        /// <summary>
        /// A new BitmapImage is created on each read rather than cached, so the light or dark file
        /// follows the theme at the time of access.
        /// </summary>
        public static BitmapImage ReadReceipt
        {
            get
            {
                return
                            new BitmapImage(IsLightTheme ?
                                      new Uri("/images/ListScreen/ConvoListRLight.png", UriKind.Relative) :
                                      new Uri("/images/ListScreen/ConvoListRDark.png", UriKind.Relative));
            }
        }

        /// <summary>
        /// Untinted source images; the static constructor gives them their options and files, and
        /// the Check...Brush properties below tint them on first use.
        /// </summary>
        public static BitmapImage CheckConnecting = new BitmapImage();
        public static BitmapImage CheckS = new BitmapImage();
        public static BitmapImage CheckLilD = new BitmapImage();
        public static BitmapImage CheckD = new BitmapImage();
        public static BitmapImage CheckR = new BitmapImage();
        public static BitmapImage CheckIncoming = new BitmapImage();
        public static BitmapImage CheckError = new BitmapImage();

        /// <summary>
        /// Static field initializers, including these images and the null caches, run before this
        /// body, so every image exists when its options and URI are set here.
        /// </summary>
        static Theming()
        {
            // None leaves out delayed creation, so loading is not held back until the image is
            // shown; Colorize reads pixels from images that may never be displayed themselves.
            CheckConnecting.CreateOptions = BitmapCreateOptions.None;
            CheckConnecting.UriSource = new Uri("/images/ListScreen/dotdotdot.png", UriKind.Relative);

            CheckS.CreateOptions = BitmapCreateOptions.None;
            CheckS.UriSource = new Uri("/images/ListScreen/check_s.png", UriKind.Relative);

            CheckLilD.CreateOptions = BitmapCreateOptions.None;

            CheckLilD.UriSource = new Uri("/images/ListScreen/lil_d.png", UriKind.Relative);

            CheckD.CreateOptions = BitmapCreateOptions.None;
            CheckD.UriSource = new Uri("/images/ListScreen/check_d.png", UriKind.Relative);

            CheckR.CreateOptions = BitmapCreateOptions.None;
            CheckR.UriSource = new Uri("/images/ListScreen/check_r.png", UriKind.Relative);

            CheckError.CreateOptions = BitmapCreateOptions.None;
            CheckError.UriSource = new Uri("/images/ListScreen/check_error.png", UriKind.Relative);

            CheckIncoming.CreateOptions = BitmapCreateOptions.None;
            CheckIncoming.UriSource = new Uri("/images/ListScreen/incoming_receipt.png", UriKind.Relative);
        }

        /// <summary>
        /// Counter used only to give each timing measurement a distinct label; the third tint, for
        /// example, is measured as Coloring3.
        /// </summary>
        private static int m_ColoringCount = 0;

        /// <summary>
        /// Reads the phone's current foreground, background and accent brushes from application
        /// resources and packs each into 0xFFrrggbb form, so a white foreground (255,255,255)
        /// becomes 0xFFFFFFFF. With accent true the accent color fills opaque pixels, otherwise the
        /// foreground does; the background color always fills transparent ones. The tinting is
        /// wrapped in a timing measurement.
        /// </summary>
        private static BitmapImage CreateColorReceipt(BitmapImage img, bool accent)
        {
            IAsyncResult timing = Core.Helpers.Timing.BeginMeasure("Coloring" + (++m_ColoringCount));
            SolidColorBrush fg = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
            SolidColorBrush bg = Application.Current.Resources["PhoneBackgroundBrush"] as SolidColorBrush;
            SolidColorBrush a = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;
            // The byte components, shifted into place, are combined with the uint mask into a long
            // and cast back to uint, with the top byte fixed at 0xFF.
            uint color = (uint)(0xff000000 | (fg.Color.R << 16) | (fg.Color.G << 8) | (fg.Color.B));
            uint bgcolor = (uint)(0xff000000 | (bg.Color.R << 16) | (bg.Color.G << 8) | (bg.Color.B));
            uint acolor = (uint)(0xff000000 | (a.Color.R << 16) | (a.Color.G << 8) | (a.Color.B));
            BitmapImage result = Colorize(img, accent ? acolor : color, bgcolor);
            Core.Helpers.Timing.EndMeasure(timing);
            return result;
        }

        /// <summary>
        /// Each receipt property tints its source once, on first read, and stores the result in its
        /// m_ field; later reads return that image even if the theme or accent has changed since.
        /// </summary>
        public static BitmapImage CheckConnectingBrush
        {
            get
            {
                if (m_CheckConnectingBrush == null)
                {
                    m_CheckConnectingBrush = CreateColorReceipt(CheckConnecting, false);
                }
                return m_CheckConnectingBrush;
            }
        }

        public static BitmapImage CheckSBrush
        {
            get
            {
                if (m_CheckSBrush == null)
                {
                    m_CheckSBrush = CreateColorReceipt(CheckS, false);
                }
                return m_CheckSBrush;
            }
        }

        public static BitmapImage CheckLilDBrush
        {
            get
            {
                if (m_CheckLilDBrush == null)
                {
                    m_CheckLilDBrush = CreateColorReceipt(CheckLilD, false);
                }
                return m_CheckLilDBrush;
            }
        }

        public static BitmapImage CheckDBrush
        {
            get
            {
                if (m_CheckDBrush == null)
                {
                    m_CheckDBrush = CreateColorReceipt(CheckD, false);
                }
                return m_CheckDBrush;
            }
        }

        public static BitmapImage CheckRBrush
        {
            get
            {
                if (m_CheckRBrush == null)
                {
                    m_CheckRBrush = CreateColorReceipt(CheckR, false);
                }
                return m_CheckRBrush;
            }
        }

        public static BitmapImage CheckIncomingBrush
        {
            get
            {
                if (m_CheckIncomingBrush == null)
                {
                    m_CheckIncomingBrush = CreateColorReceipt(CheckIncoming, false);
                }
                return m_CheckIncomingBrush;
            }
        }

        /// <summary>
        /// The error receipt is never tinted: the cache just holds the CheckError source image
        /// itself.
        /// </summary>
        public static BitmapImage CheckErrorBrush
        {
            get
            {
                if (m_CheckErrorBrush == null)
                {
                    m_CheckErrorBrush = CheckError;
                }
                return m_CheckErrorBrush;
            }
        }

        /// <summary>
        /// Caches for the foreground-tinted receipts; null means not built yet, and nothing here
        /// resets them.
        /// </summary>
        private static BitmapImage m_CheckConnectingBrush = null;
        private static BitmapImage m_CheckSBrush = null;
        private static BitmapImage m_CheckLilDBrush = null;
        private static BitmapImage m_CheckDBrush = null;
        private static BitmapImage m_CheckRBrush = null;
        private static BitmapImage m_CheckIncomingBrush = null;
        private static BitmapImage m_CheckErrorBrush = null;

        /// <summary>
        /// The unread variants pass accent true, so opaque pixels take the accent color instead of
        /// the foreground color; they share source images with the read variants but keep separate
        /// caches.
        /// </summary>
        public static BitmapImage UnreadCheckConnectingBrush
        {
            get
            {
                if (m_UnreadCheckConnectingBrush == null)
                {
                    m_UnreadCheckConnectingBrush = CreateColorReceipt(CheckConnecting, true);
                }
                return m_UnreadCheckConnectingBrush;
            }
        }

        public static BitmapImage UnreadCheckSBrush
        {
            get
            {
                if (m_UnreadCheckSBrush == null)
                {
                    m_UnreadCheckSBrush = CreateColorReceipt(CheckS, true);
                }
                return m_UnreadCheckSBrush;
            }
        }

        public static BitmapImage UnreadCheckLilDBrush
        {
            get
            {
                if (m_UnreadCheckLilDBrush == null)
                {
                    m_UnreadCheckLilDBrush = CreateColorReceipt(CheckLilD, true);
                }
                return m_UnreadCheckLilDBrush;
            }
        }

        public static BitmapImage UnreadCheckDBrush
        {
            get
            {
                if (m_UnreadCheckDBrush == null)
                {
                    m_UnreadCheckDBrush = CreateColorReceipt(CheckD, true);
                }
                return m_UnreadCheckDBrush;
            }
        }

        public static BitmapImage UnreadCheckRBrush
        {
            get
            {
                if (m_UnreadCheckRBrush == null)
                {
                    m_UnreadCheckRBrush = CreateColorReceipt(CheckR, true);
                }
                return m_UnreadCheckRBrush;
            }
        }

        public static BitmapImage UnreadCheckIncomingBrush
        {
            get
            {
                if (m_UnreadCheckIncomingBrush == null)
                {
                    m_UnreadCheckIncomingBrush = CreateColorReceipt(CheckIncoming, true);
                }
                return m_UnreadCheckIncomingBrush;
            }
        }

        /// <summary>
        /// As with CheckErrorBrush, this is the untinted CheckError image, so both error properties
        /// return the same instance.
        /// </summary>
        public static BitmapImage UnreadCheckErrorBrush
        {
            get
            {
                if (m_UnreadCheckErrorBrush == null)
                {
                    m_UnreadCheckErrorBrush = CheckError;
                }
                return m_UnreadCheckErrorBrush;
            }
        }

        /// <summary>
        /// Caches for the accent-tinted receipts, filled on first read like those above.
        /// </summary>
        private static BitmapImage m_UnreadCheckConnectingBrush = null;
        private static BitmapImage m_UnreadCheckSBrush = null;
        private static BitmapImage m_UnreadCheckLilDBrush = null;
        private static BitmapImage m_UnreadCheckDBrush = null;
        private static BitmapImage m_UnreadCheckRBrush = null;
        private static BitmapImage m_UnreadCheckIncomingBrush = null;
        private static BitmapImage m_UnreadCheckErrorBrush = null;

        /// <summary>
        /// Takes a grayscale+alpha image, and colors in order RGB, and colorizes the image with the supplied color when alpha = 0xFF,
        /// and the background color when alpha = 0x00.
        /// </summary>
        /// <param name="img">This image is never consumed.</param>
        /// <param name="color">color used where the image is opaque, in 0xFFrrggbb form where rr is the red component of the supplied rgb value.</param>
        /// <param name="bgcolor">color that represents background, in 0xFFrrggbb form.</param>
        /// <returns>The colorized image with fully opaque values.</returns>
        public static BitmapImage Colorize(BitmapImage img, uint color, uint bgcolor)
        {
            // Pixels are rewritten in this WriteableBitmap built from img, so the returned image
            // is a separate object from img.
            WriteableBitmap src = new WriteableBitmap(img);
            // Holds the JPEG encoding that becomes the source of the returned image.
            MemoryStream outputStream = new MemoryStream();

            // Splits both 0xFFrrggbb values into channels from 0 to 255; their top bytes are not
            // used.
            uint red = (color & 0x00ff0000) >> 0x10;
            uint green = (color & 0x0000ff00) >> 0x08;
            uint blue = (color & 0x000000ff);

            uint bgred = (bgcolor & 0x00ff0000) >> 0x10;
            uint bggreen = (bgcolor & 0x0000ff00) >> 0x08;
            uint bgblue = (bgcolor & 0x000000ff);

            // Pixels holds one int per pixel, row after row, so height times width covers the
            // whole array.
            int pixelCount = src.PixelHeight * src.PixelWidth;
            int[] spixels = src.Pixels;
            for (int i = 0; i < pixelCount; i++)
            {
                // An int masked with a uint is widened to long, so the alpha stays non-negative
                // and shifting by 24 yields 0 to 255 even for opaque pixels.
                long a = (spixels[i] & 0xFF000000) >> 24;
                // Each channel blends linearly from the background at alpha 0 to the color at
                // alpha 255, truncated by integer division; with red 255, bgred 0 and alpha 128
                // this gives (255*128 + 127*0)/255 = 128.
                long r = (red * a + ((0xFF - a) * bgred)) / 0xFF;
                long g = (green * a + ((0xFF - a) * bggreen)) / 0xFF;
                long b = (blue * a + ((0xFF - a) * bgblue)) / 0xFF;
                // Only the RGB bytes carry the blend; the top byte of the stored pixel is left at
                // 0.
                long pixel = (r << 16) | (g << 8) | (b << 0);
                spixels[i] = (int)pixel;
            }
            // Encodes the tinted pixels as JPEG at full size, orientation 0 and quality 100; the
            // format stores no alpha channel, so only the blended colors survive.
            src.SaveJpeg(outputStream, src.PixelWidth, src.PixelHeight, 0, 100);
            // Like the static source images, the result uses CreateOptions None so it is not left
            // for delayed creation.
            BitmapImage result = new BitmapImage();
            result.CreateOptions = BitmapCreateOptions.None;
            // The stream is read from its current position, which SaveJpeg has just moved past the
            // written data, so it is rewound first.
            outputStream.Seek(0, SeekOrigin.Begin);
            result.SetSource(outputStream);
            return result;
        }


        /// <summary>
        /// Get the current device theme, dark or light.
        /// </summary>
        public static bool IsDarkTheme
        {
            get
            {
                // Only an exactly black background, R, G and B all 0, counts as dark; alpha is not
                // checked, and any other color, even a dark grey, makes IsLightTheme true.
                var color = (Application.Current.Resources["PhoneBackgroundBrush"] as SolidColorBrush).Color;
                return (color.R == 0 && color.G == 0 && color.B == 0);
            }
        }

        /// <summary>
        /// Is the current theme light one?
        /// </summary>
        public static bool IsLightTheme
        {
            get
            {
                return !IsDarkTheme;
            }
        }

        /// <summary>
        /// Get the current accent color
        /// </summary>
        public static Brush AccentBrush
        {
            get
            {
                // Unlike the brushes below, this comes straight from the system resource, so it
                // follows the user's accent setting.
                return (Application.Current.Resources["PhoneAccentBrush"]) as Brush;
            }
        }

        public static SolidColorBrush ForegroundBrush
        {
            get
            {
                // GroupBackgroundBrush below makes the same choice: dark grey on light themes,
                // white on dark ones.
                return IsLightTheme ? DarkGreyBrush : WhiteBrush;
            }
        }

        public static SolidColorBrush TextColorBrush
        {
            get
            {
                // On dark themes text uses light grey rather than white, so it is dimmer than
                // ForegroundBrush there.
                return IsLightTheme ? DarkGreyBrush : LightGreyBrush;
            }
        }

        public static SolidColorBrush BackgroundBrush
        {
            get
            {
                return IsLightTheme ? WhiteBrush : BlackBrush;
            }
        }
        public static SolidColorBrush GroupBackgroundBrush
        {
            get
            {
                return IsLightTheme ? DarkGreyBrush : WhiteBrush;
            }
        }

        /// <summary>
        /// Color counterparts of ForegroundBrush and BackgroundBrush with the same choices, for
        /// callers needing a Color rather than a brush.
        /// </summary>
        public static Color ForegroundColor
        {
            get
            {
                return IsLightTheme ? DarkGreyColor : WhiteColor;
            }
        }

        public static Color BackgroundColor
        {
            get
            {
                return IsLightTheme ? WhiteColor : BlackColor;
            }
        }

    }
}
