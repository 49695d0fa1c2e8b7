/*
 * Turns message text into inline content: plain runs, inline smiley images and tappable links for
 * web addresses, email addresses and phone numbers. The constructor loads the smiley images and
 * registers each smiley through AddSmiley, which fills the text-to-image and text-to-brush tables
 * and rebuilds one alternation regex. ParseToInlines asks FindAllMatches for every match, and
 * FindAllMatches calls FindNextMatch again and again from the end of the previous match.
 * FindNextMatch runs the smiley, link, email and phone patterns on the rest of the text and keeps
 * the earliest hit, and the text between and after matches becomes plain runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Controls.Primitives;

namespace Fendelix.Phone.ViewModel
{
    /// <summary>
    /// Translates smileys into images and hyperlinks into clickable links.
    /// </summary>
    public class SmileyParser
    {
        /**
         * Represents a Uri or smiley found in a larger body of text, as well as any other metadata. The TextMatch class
         * does not specifically explain derived content (what the text should look like after smileys and links are
         * derived).
         */
        public abstract class TextMatch
        {
            /**
             * The character index within the larger body of text where the match is located, inclusive.
             */
            public abstract int Index { get; }

            /**
             * The text where the match is located within a larger body of text.
             */
            public abstract string Text { get; }

            /**
             * The character index within the larger body of text where the match ends, non-inclusive.
             */
            public abstract int End { get; }
        }

        /// <summary>
        /// A smiley found in the text; Text is the registered smiley string, so it is also the key
        /// for the image and brush lookups.
        /// </summary>
        public class SmileyMatch : TextMatch
        {
            private int m_Index;
            private string m_Smiley;

            public override int Index
            {
                get { return m_Index; }
            }

            public override int End
            {
                get { return m_Index + m_Smiley.Length; }
            }

            public override string Text
            {
                get { return m_Smiley; }
            }

            public SmileyMatch(string smiley, int index)
            {
                m_Index = index;
                m_Smiley = smiley;
            }
        }

        /// <summary>
        /// A link, email address or phone number found in the text, with the absolute URI built for
        /// it; Text is the whole capture, so it may include the whitespace character the patterns
        /// require as a boundary.
        /// </summary>
        public class HyperlinkMatch : TextMatch
        {
            private int m_Index;
            private string m_Text;
            private Uri m_Uri;

            public override int Index
            {
                get { return m_Index; }
            }

            public override int End
            {
                get { return m_Index + m_Text.Length; }
            }

            public override string Text
            {
                get { return m_Text; }
            }

            public Uri Uri
            {
                get { return m_Uri; }
            }

            public HyperlinkMatch(string text, int index, Uri uri)
            {
                m_Index = index;
                m_Text = text;
                m_Uri = uri;
            }
        }

        /**
         * The height to scale smileys to.
         */
        private const int SMILEY_HEIGHT = 26;

        private readonly Thickness SMILEY_MARGIN = new Thickness(0, 0, 0, -4);
        /// <summary>
        /// Links are drawn in opaque blue, and on hover in the same blue at alpha 160 of 255.
        /// </summary>
        private Brush m_LinkBrush = new SolidColorBrush(Color.FromArgb(255,0,0,255));
        private Brush m_LinkHoverBrush = new SolidColorBrush(Color.FromArgb(160, 0, 0, 255));

        private Regex m_EmailRegex = new Regex(@"((mailto:)|(Mailto:)|(MAILTO:)|)[A-Za-z0-9_+.-]+@([A-Za-z0-9-]+[.])+[A-Za-z][A-Za-z]+([\t\r\n\v\f ]|$)");
        /// <summary>
        /// Exactly ten digits, each optionally preceded by a space, dot or dash and optionally
        /// wrapped in parentheses, with an optional leading 1; it must follow a tel: prefix (three
        /// casings), whitespace or the start of the text, and end at whitespace or the end, so
        /// "call 555-123-4567" matches " 555-123-4567" including the leading space.
        /// </summary>
        private Regex m_PhoneRegex = new Regex(@"((tel:)|(Tel:)|(TEL:)|([\t\r\n\v\f ]|^))(1|)([ .-]?[(]?[0-9][)]?){10}([\t\r\n\v\f ]|$)");
        /// <summary>
        /// Five alternatives, each ending at whitespace or the end of the text: one word plus .com,
        /// a name with at least two dots ending in a label of two or more letters, a dotted host
        /// followed by a slash path, an http or https address with a dotted host, and an http or
        /// https address with a dotted IPv4 address whose parts are 0 to 255; "example.com." is not
        /// linked because of the trailing period.
        /// </summary>
        private Regex m_LinkRegex = new Regex(@"([a-zA-Z0-9]+\.com([\t\r\n\v\f ]|$))|(([a-zA-Z0-9]+\.)+[a-zA-Z0-9]+\.[a-zA-Z][a-zA-Z]+([\t\r\n\v\f ]|$))|(([a-zA-Z0-9]+\.)+[a-zA-Z][a-zA-Z]+/[^ \t\r\n\v\f]*([\t\r\n\v\f ]|$))|(((http://)|(https://)|(Http://)|(Https://)|(HTTP://)|(HTTPS://))([a-zA-Z0-9]+\.)+[a-zA-Z][a-zA-Z]+[^ \t\r\n\v\f]*([\t\r\n\v\f ]|$))|(((http://)|(https://)|(Http://)|(Https://)|(HTTP://)|(HTTPS://))(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)([\t\r\n\v\f ]|$))");

        private readonly FontFamily m_WebdingsFont = new FontFamily("Webdings");

        /// <summary>
        /// Alternation of all registered smileys, rebuilt from m_PatternBuilder on each AddSmiley
        /// call; it stays null until the first AddSmiley, so FindNextMatch needs at least one
        /// registered smiley.
        /// </summary>
        private Regex m_SmileyRegex;
        private StringBuilder m_PatternBuilder;
        /// <summary>
        /// Keyed by exact smiley text; ":O" and ":o" (likewise P, S and X) map to the same image
        /// and brush objects.
        /// </summary>
        private Dictionary<String, BitmapImage> m_SmileyToImage;
        private Dictionary<String, ImageBrush> m_SmileyToBrush;

        private static SmileyParser m_ParserInstance;

        /**
         * Gets the single, static instance of SmileyParser for the entire application. SmileyParser is a read-only/only
         * once object. It is stateless after its creation, and thus may be treated as a singleton object.
         */
        public static SmileyParser Instance
        {
            get
            {
                if (m_ParserInstance == null)
                {
                    m_ParserInstance = new SmileyParser();
                }
                return m_ParserInstance;
            }
        }

        /**
         * Creates a new instance of SmileyParser. SmileyParser is a read-only/only once object. It is stateless after
         * its creation, and thus may be treated as a singleton object.
         */
        public SmileyParser()
        {
            // Order matters: the AddSmiley calls below refer to these by index, and brushes[i]
            // wraps images[i].
            BitmapImage[] images = {
                    new BitmapImage(new Uri("/images/Smileys/smiley_b_close.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_apostrophe_open.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_close.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_d.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_dollar.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_e.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_o.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_open.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_p.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_pipe.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_s.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_slash.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_star.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_three.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_colon_x.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_greater_than_colon_open.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_fendelix.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_less_than_slash_three.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_less_than_three.png", UriKind.Relative)),
                    new BitmapImage(new Uri("/images/Smileys/smiley_semicolon_close.png", UriKind.Relative))
            };

            // Each brush scales its image uniformly to keep its aspect ratio; GetBrushForSmiley
            // hands these out.
            ImageBrush[] brushes = new ImageBrush[images.Length];

            for (int i = 0; i < images.Length; i++)
            {
                BitmapImage image = images[i];
                ImageBrush brush = new ImageBrush() 
                { 
                    ImageSource = image, 
                    Stretch = Stretch.Uniform 
                };

                brushes[i] = brush;
            }

            m_SmileyToBrush = new Dictionary<string, ImageBrush>();
            m_SmileyToImage = new Dictionary<string, BitmapImage>();
            m_PatternBuilder = new StringBuilder();

            AddSmiley("B)", "A-Za-z0-9", "", images[0], brushes[0]);
            AddSmiley(":'(", "", "", images[1], brushes[1]);
            AddSmiley(":)", "", "", images[2], brushes[2]);
            AddSmiley(":D", "", "A-Za-z0-9", images[3], brushes[3]);
            AddSmiley(":$", "", "0-9", images[4], brushes[4]);
            AddSmiley(":E", "", "A-Za-z0-9", images[5], brushes[5]);
            AddSmiley(":O", "", "A-Za-z0-9", images[6], brushes[6]);
            AddSmiley(":o", "", "A-Za-z0-9", images[6], brushes[6]);
            AddSmiley(":(", "", "", images[7], brushes[7]);
            AddSmiley(":P", "", "A-Za-z0-9", images[8], brushes[8]);
            AddSmiley(":p", "", "A-Za-z0-9", images[8], brushes[8]);
            AddSmiley(":|", "", "", images[9], brushes[9]);
            AddSmiley(":S", "", "A-Za-z0-9", images[10], brushes[10]);
            AddSmiley(":s", "", "A-Za-z0-9", images[10], brushes[10]);
            AddSmiley(":/", "", "/", images[11], brushes[11]);
            AddSmiley(":*", "", "", images[12], brushes[12]);
            AddSmiley(":3", "0-9", "0-9", images[13], brushes[13]);
            AddSmiley(":X", "", "A-Za-z0-9", images[14], brushes[14]);
            AddSmiley(":x", "", "A-Za-z0-9", images[14], brushes[14]);
            // Regex matching takes the leftmost start, so in text containing ">:(" this entry,
            // which starts one character before ":(", wins even though ":(" is listed first.
            AddSmiley(">:(", "", "", images[15], brushes[15]);
            AddSmiley("(FENDELIX)", "", "", images[16], brushes[16]);
            AddSmiley("</3", "", "", images[17], brushes[17]);
            AddSmiley("<3", "", "", images[18], brushes[18]);
            AddSmiley(";)", "", "", images[19], brushes[19]);
        }

        public void Setup()
        {
        }

        /**
         * Converts text containing smiley faces into smiley face images with
         * text around the new images.
         */
        public bool ParseToInlines(string text, double fontSize, InlineCollection inlines)
        {
            // Returns false and adds nothing when text is null or has no smiley or link, so the
            // caller must show the plain text itself in that case.
            if (text == null)
            {
                return false;
            }

            List<TextMatch> allMatches = FindAllMatches(text);
            bool foundMatches = (allMatches.Count > 0);

            if (!foundMatches)
            {
                return false;
            }

            // startIndex tracks the end of the previous match; FindAllMatches returns matches in
            // ascending, non-overlapping order, so the gap length tm.Index - startIndex is never
            // negative, and a gap of zero still adds an empty Run. Example: "hi :) bye" gives Run
            // "hi ", the ":)" image (3 to 5), then the trailing Run " bye".
            int startIndex = 0;
            foreach (TextMatch tm in allMatches)
            {
                Run segment = new Run();
                segment.Text = text.Substring(startIndex, tm.Index - startIndex);
                startIndex = tm.End;

                inlines.Add(segment);

                if (tm is SmileyMatch)
                {
                    inlines.Add(new InlineUIContainer()
                    {
                        Child = new Image()
                        {
                            Margin = SMILEY_MARGIN,
                            Source = GetImageForSmiley(tm.Text),
                            Height = SMILEY_HEIGHT
                        }
                    });
                }

                else if (tm is HyperlinkMatch)
                {
                    Run hyperlinkText = new Run();
                    hyperlinkText.Text = tm.Text;
                    Hyperlink hl = new Hyperlink() { NavigateUri = ((HyperlinkMatch)tm).Uri, TargetName = "_blank" };
                    // Phone links get a Click handler that opens the dialer, keeping only the
                    // digit characters of the decoded URI path so spaces, dots, dashes and
                    // parentheses from the match are dropped.
                    if (hl.NavigateUri.Scheme.ToLower().Equals("tel"))
                    {
                        hl.Click += delegate(object o, RoutedEventArgs e)
                        {
                            PhoneCallTask task = new PhoneCallTask();
                            string phoneNum = "";
                            string unescaped = System.Net.HttpUtility.UrlDecode(hl.NavigateUri.AbsolutePath);
                            for (int i = 0; i < unescaped.Length; i++ )
                            {
                                if (char.IsDigit(unescaped[i]))
                                {
                                    phoneNum += unescaped[i];
                                }
                            }
                            task.PhoneNumber = phoneNum;
                            task.Show();
                        };
                    }
                    hl.Foreground = m_LinkBrush;
                    hl.MouseOverForeground = m_LinkHoverBrush;
                    hl.Inlines.Add(hyperlinkText);
                    inlines.Add(hl);
                }
            }

            if (startIndex < text.Length)
            {
                Run lastTextSegment = new Run();
                lastTextSegment.Text = text.Substring(startIndex);
                inlines.Add(lastTextSegment);
            }

            return true;
        }

        /**
         * Returns the ImageBrush that would be used to paint over smileys matching the parameter string, or null if the
         * string is not a recognized smiley string. This is useful when applying textures/brushes to background
         * color and for some particularly lazy use cases.
         */
        public ImageBrush GetBrushForSmiley(string smileyText)
        {
            // Returns null for any string not registered through AddSmiley, such as ":d", which
            // was never added.
            if (!m_SmileyToBrush.ContainsKey(smileyText))
            {
                return null;
            }

            return m_SmileyToBrush[smileyText];
        }

        public BitmapImage GetImageForSmiley(string smileyText)
        {
            if (!m_SmileyToImage.ContainsKey(smileyText))
            {
                return null;
            }

            return m_SmileyToImage[smileyText];
        }

        public List<TextMatch> FindAllMatches(string searchWithin)
        {
            List<TextMatch> matches = new List<TextMatch>();

            // Each match is non-empty and starts at or after startingAt, so removedFromFront grows
            // on every pass and the loop ends once FindNextMatch finds nothing in the remaining
            // text.
            int removedFromFront = 0;
            while (true)
            {
                TextMatch match = FindNextMatch(searchWithin, removedFromFront);

                if (match == null)
                {
                    break;
                }

                matches.Add(match);
                removedFromFront = match.End;
            }

            return matches;
        }

        public TextMatch FindNextMatch(string searchWithin, int startingAt)
        {
            // All four patterns run on the remaining substring, so their indices are relative to
            // it and startingAt is added back when the result is built.
            if (startingAt > 0)
            {
                searchWithin = searchWithin.Substring(startingAt);
            }

            Match smileyMatch = m_SmileyRegex.Match(searchWithin);
            Match linksMatch = m_LinkRegex.Match(searchWithin);
            Match emailMatch = m_EmailRegex.Match(searchWithin);
            Match phoneMatch = m_PhoneRegex.Match(searchWithin);

            Capture earliestCapture = null;
            bool isSmiley = false;
            Uri earliestUri = null;

            if (smileyMatch != null && smileyMatch.Success)
            {
                foreach (Capture cap in smileyMatch.Groups)
                {
                    if (cap.Length > 0)
                    {
                        if (earliestCapture == null || cap.Index < earliestCapture.Index ||
                            (cap.Index == earliestCapture.Index && cap.Length > earliestCapture.Length)
                        )
                        {
                            earliestCapture = cap;
                            isSmiley = true;
                        }
                    }
                }
            }

            if (linksMatch != null && linksMatch.Success)
            {
                foreach (Capture cap in linksMatch.Groups)
                {
                    if (cap.Length > 0)
                    {
                        if (earliestCapture == null || cap.Index < earliestCapture.Index ||
                            (cap.Index == earliestCapture.Index && cap.Length > earliestCapture.Length)
                        )
                        {
                            Uri uri = null;
                            try
                            {
                                uri = new Uri(cap.Value);
                            }
                            catch (UriFormatException e)
                            {
                                try
                                {
                                    uri = new Uri("http://" + cap.Value);
                                }
                                catch (UriFormatException e2)
                                {
                                }
                            }

                            if (uri != null)
                            {
                                earliestCapture = cap;
                                isSmiley = false;
                                earliestUri = uri;
                            }
                        }
                    }
                }
            }

            if (emailMatch != null && emailMatch.Success)
            {
                foreach (Capture cap in emailMatch.Groups)
                {
                    if (cap.Length > 0)
                    {
                        if (earliestCapture == null || cap.Index < earliestCapture.Index ||
                            (cap.Index == earliestCapture.Index && cap.Length > earliestCapture.Length)
                        )
                        {
                            Uri uri = null;
                            try
                            {
                                uri = new Uri(cap.Value);
                            }
                            catch (UriFormatException e)
                            {
                                try
                                {
                                    uri = new Uri("mailto:" + cap.Value);
                                }
                                catch (UriFormatException e2)
                                {
                                }
                            }

                            if (uri != null)
                            {
                                earliestCapture = cap;
                                isSmiley = false;
                                earliestUri = uri;
                            }
                        }
                    }
                }
            }

            if (phoneMatch != null && phoneMatch.Success)
            {
                foreach (Capture cap in phoneMatch.Groups)
                {
                    if (cap.Length > 0)
                    {
                        if (earliestCapture == null || cap.Index < earliestCapture.Index ||
                            (cap.Index == earliestCapture.Index && cap.Length > earliestCapture.Length)
                        )
                        {
                            Uri uri = null;
                            try
                            {
                                uri = new Uri(cap.Value);
                            }
                            catch (UriFormatException e)
                            {
                                try
                                {
                                    uri = new Uri("tel:" + cap.Value);
                                }
                                catch (UriFormatException e2)
                                {
                                }
                            }

                            if (uri != null)
                            {
                                earliestCapture = cap;
                                isSmiley = false;
                                earliestUri = uri;
                            }
                        }
                    }
                }
            }

            // Null means none of the four patterns found anything in the rest of the text.
            if (earliestCapture == null) 
            {
                return null;
            } 

            else if (isSmiley)
            {
                // Group 0 includes the character consumed by an excluded prefix or suffix check,
                // which may be punctuation, so the text and start come from the named "smiley"
                // group: " B)" or "(B)" found at 10 gives "B)" at 11. Trimming whitespace then
                // changes nothing.
                Capture smileyCapture = smileyMatch.Groups["smiley"];
                string rawValue = smileyCapture.Value;
                string afterLeftTrim = rawValue.TrimStart();
                string bothSidesTrimmed = rawValue.Trim();
                int smileyStartIndex = startingAt + smileyCapture.Index + (rawValue.Length - afterLeftTrim.Length);

                return new SmileyMatch(bothSidesTrimmed, smileyStartIndex);
            }

            else
            {
                // The hyperlink keeps the whole capture, including any boundary whitespace, and
                // its start in the full text.
                int hyperlinkStartIndex = startingAt + earliestCapture.Index;
                return new HyperlinkMatch(earliestCapture.Value, hyperlinkStartIndex, earliestUri);
            }
        }

        /// <summary>
        /// Adding the same smileyText twice throws from Dictionary.Add before the pattern changes.
        /// Each smiley becomes (?:prefix check(?&lt;smiley&gt;escaped text)suffix check); the
        /// prefix check accepts the start of the text or one character outside excludedPrefices,
        /// the suffix check one character outside excludedSuffices or the end of the text, and the
        /// checked characters are consumed into group 0.
        /// </summary>
        public void AddSmiley(string smileyText, string excludedPrefices, string excludedSuffices, BitmapImage image, ImageBrush brush)
        {
            m_SmileyToImage.Add(smileyText, image);
            m_SmileyToBrush.Add(smileyText, brush);

            if (m_PatternBuilder.Length > 0)
            {
                m_PatternBuilder.Append('|');
            }

            m_PatternBuilder.Append("(?:"); // Match, but ignore
            if (excludedPrefices != null && excludedPrefices.Length > 0)
            {
                m_PatternBuilder.Append("(?:^|[^").Append(excludedPrefices).Append("])");
            }

            m_PatternBuilder.Append("(?<smiley>");
            m_PatternBuilder.Append(Regex.Escape(smileyText));
            m_PatternBuilder.Append(')');

            if (excludedSuffices != null && excludedSuffices.Length > 0)
            {
                m_PatternBuilder.Append("(?:[^").Append(excludedSuffices).Append("]|$)");
            }

            m_PatternBuilder.Append(')');

            // Rebuilt after every call so the regex covers every smiley added so far; at each
            // position the alternatives are tried in registration order.
            m_SmileyRegex = new Regex(m_PatternBuilder.ToString());
        }
    }
}
