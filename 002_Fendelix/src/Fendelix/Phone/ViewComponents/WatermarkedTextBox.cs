/*
 * Builds a text-entry panel that lays a gray hint TextBlock over either a TextBox or, when the
 * constructor flag is set, a PasswordBox, and keeps that choice for the object's life. Focus and
 * change handlers on the inner control decide when the hint shows: it hides on focus or when
 * non-empty text is set, and it returns when the control loses focus while empty. The Text,
 * Password, GhostText and MaxLength dependency properties push values into the inner control
 * through change callbacks. The inner control's own events write back into Text and re-raise
 * TextChanged and KeyDown for outside subscribers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Fendelix.Phone.ViewComponents
{
    public class WatermarkedTextBox : Panel
    {
        private TextBox m_TextBox;
        private PasswordBox m_PasswordBox;
        /// <summary>
        /// The control that takes input, focus and styling: the TextBox normally, the PasswordBox
        /// in password mode, or the box the TextBox setter last installed.
        /// </summary>
        private Control m_FocusControl;
        /// <summary>
        /// Hint text drawn over the input control; its Visibility is the only watermark state.
        /// </summary>
        private TextBlock m_GhostText;

        /// <summary>
        /// Default Int32.MaxValue; the callback copies each new value into the inner control
        /// through the MaxLength CLR property.
        /// </summary>
        public static readonly DependencyProperty MaxLengthProperty = DependencyProperty.Register("MaxLength", typeof(int), typeof(WatermarkedTextBox), new PropertyMetadata(Int32.MaxValue, OnMaxLengthChanged));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(WatermarkedTextBox), new PropertyMetadata(string.Empty, OnTextChanged));

        public static readonly DependencyProperty GhostTextProperty = DependencyProperty.Register("GhostText", typeof(string), typeof(WatermarkedTextBox), new PropertyMetadata(string.Empty, OnGhostTextChanged));

        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(WatermarkedPasswordBox), new PropertyMetadata(string.Empty, OnPasswordChanged));

        /// <summary>
        /// Backing delegates for the public TextChanged and KeyDown events, raised only by the
        /// handlers attached to the inner control.
        /// </summary>
        private event TextChangedEventHandler m_TextChanged;
        private event KeyEventHandler m_KeyDown;

        public TextBox TextBox
        {
            get
            {
                return m_TextBox;
            }
            set
            {
                // Same lock as Focus(), so a focus request cannot run in the middle of a box swap.
                lock (m_SwitchingLock)
                {
                    // Detaches the old box and hides it; the hint is reshown whenever the panel is
                    // unfocused, whatever the old text was.
                    if (m_TextBox != null)
                    {
                        m_TextBox.GotFocus -= FocusControl_GotFocus;
                        m_TextBox.LostFocus -= FocusControl_LostFocus;
                        m_TextBox.TextChanged -= textBox_TextChanged;
                        m_TextBox.KeyDown -= textBox_KeyDown;
                        m_TextBox.Visibility = Visibility.Collapsed;
                        if (!m_IsFocused)
                        {
                            m_GhostText.Visibility = Visibility.Visible;
                        }
                    }

                    // Must run while m_TextBox still points at the old box, because SetupTextBox
                    // copies border, colors, wrapping, font size and input scope from it into the
                    // new one.
                    SetupTextBox(value);

                    var oldTextbox = m_TextBox;
                    m_TextBox = value;

                    // Later BorderBrush, FontSize and similar forwarded properties now go to the
                    // new box.
                    m_FocusControl = value;
                    m_FocusControl.GotFocus += FocusControl_GotFocus;
                    m_FocusControl.LostFocus += FocusControl_LostFocus;

                    // Only an existing box is replaced in Children; when there was none, the new
                    // box is not added to the panel.
                    if (oldTextbox != null)
                    {
                        // Index 0 keeps the new box under the hint, since later Panel children
                        // draw on top of earlier ones.
                        Children.Insert(0, value);

                        // Removal is queued on the dispatcher, so the old collapsed box stays in
                        // Children until the queued call runs.
                        Dispatcher.BeginInvoke(() =>
                        {
                            Children.Remove(oldTextbox);
                        });
                    }
                }
            }
        }

        void FocusControl_GotFocus(object sender, RoutedEventArgs e)
        {
            m_IsFocused = true;
            m_GhostText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The hint comes back only if the active control is empty; in password mode m_TextBox may
        /// be null, so the flag picks which control to read.
        /// </summary>
        void FocusControl_LostFocus(object sender, RoutedEventArgs e)
        {
            m_IsFocused = false;
            if (m_Password)
            {
                if (String.IsNullOrEmpty(m_PasswordBox.Password))
                {
                    m_GhostText.Visibility = Visibility.Visible;
                }
            }
            else
            {
                if (String.IsNullOrEmpty(m_TextBox.Text))
                {
                    m_GhostText.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Reads and writes the inner control directly, not MaxLengthProperty, so a value set here
        /// is not reflected by GetValue.
        /// </summary>
        public int MaxLength
        {
            get
            {
                if (!m_Password)
                {
                    return m_TextBox.MaxLength;
                }
                else
                {
                    return m_PasswordBox.MaxLength;
                }
            }
            set
            {
                if (m_Password)
                {
                    m_PasswordBox.MaxLength = value;
                }
                else
                {
                    m_TextBox.MaxLength = value;
                }
            }
        }

        private static void OnMaxLengthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WatermarkedTextBox textBox = (WatermarkedTextBox)d;
            // A null value falls back to Int32.MaxValue, matching the default.
            textBox.MaxLength = !(e.NewValue as int?).HasValue ? System.Int32.MaxValue : (int)e.NewValue;
        }

        public event TextChangedEventHandler TextChanged
        {
            add 
            {
                m_TextChanged += value;
            }
            remove
            {
                m_TextChanged -= value;
            }
        }

        /// <summary>
        /// Subscribers get the inner control as sender, not this panel.
        /// </summary>
        public event KeyEventHandler KeyDown
        {
            add
            {
                m_KeyDown += value;
            }
            remove
            {
                m_KeyDown -= value;
            }
        }

        public string Text
        {
            get
            {
                // In password mode there is no TextBox; the PasswordBox holds the text.
                return m_Password ? m_PasswordBox.Password : m_TextBox.Text;
            }
            set
            {
                // Only non-empty text hides the hint; setting an empty string leaves its
                // visibility as it was.
                if (!string.IsNullOrEmpty(value) && (m_GhostText.Visibility == Visibility.Visible))
                {
                    m_GhostText.Visibility = Visibility.Collapsed;
                }
                // OnTextChanged runs only when the stored value actually changes, which ends the
                // round trip from the inner control's change handlers.
                SetValue(TextProperty, value);
            }
        }

        private object m_SwitchingLock = new object();

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WatermarkedTextBox textBox = (WatermarkedTextBox)d;
            if (textBox.m_Password)
            {
                textBox.m_PasswordBox.Password = e.NewValue as string;
            }
            else
            {
                textBox.m_TextBox.Text = e.NewValue as string;
            }
        }

        public string GhostText
        {
            get { return (string)GetValue(GhostTextProperty); }
            set { SetValue(GhostTextProperty, value); }
        }

        private static void OnGhostTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WatermarkedTextBox textBox = (WatermarkedTextBox)d;
            textBox.m_GhostText.Text = e.NewValue as string;
        }

        public Thickness BorderThickness
        {
            get
            {
                return m_FocusControl.BorderThickness;
            }
            set
            {
                m_FocusControl.BorderThickness = value;
            }
        }

        public Brush BorderBrush
        {
            get
            {
                return m_FocusControl.BorderBrush;
            }
            set
            {
                m_FocusControl.BorderBrush = value;
            }
        }

        /// <summary>
        /// A PasswordBox has no wrapping, so password mode reports NoWrap and ignores writes.
        /// </summary>
        public TextWrapping TextWrapping
        {
            get
            {
                if (m_Password)
                {
                    return TextWrapping.NoWrap;
                }
                else
                {
                    return m_TextBox.TextWrapping;
                }
            }
            set
            {
                if (!m_Password)
                {
                    m_TextBox.TextWrapping = value;
                }
            }
        }

        public double FontSize
        {
            get
            {
                return m_FocusControl.FontSize;
            }
            // The hint gets the same size so its text lines up with typed text.
            set
            {
                m_GhostText.FontSize = value;
                m_FocusControl.FontSize = value;
            }
        }

        public WatermarkedTextBox() :
            this(false)
        {

        }

        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        /// <summary>
        /// Goes through the Text setter so the hint hides and, via OnTextChanged, the PasswordBox
        /// receives the value.
        /// </summary>
        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WatermarkedTextBox textBox = (WatermarkedTextBox)d;
            textBox.Text = e.NewValue as string;
        }

        public WatermarkedTextBox(bool password)
        {
            m_Password = password;
            m_FocusControl = null;

            if (!m_Password)
            {
                var textBox = new TextBox();
                m_FocusControl = textBox;
                SetupTextBox(textBox);
                m_TextBox = textBox;
            }
            else
            {
                m_PasswordBox = new PasswordBox();
                m_FocusControl = m_PasswordBox;
                // Setting Password runs OnPasswordChanged, which sets Text, which sets
                // m_PasswordBox.Password to the same string; the following Text assignment then
                // sees no change and triggers no callback.
                m_PasswordBox.PasswordChanged += (textbox, args) =>
                    {
                        this.Password = m_PasswordBox.Password;
                        this.Text = m_PasswordBox.Password;

                        if (!m_IsFocused && String.IsNullOrEmpty(m_PasswordBox.Password))
                        {
                            m_GhostText.Visibility = Visibility.Visible;
                        }

                        if (m_TextChanged != null)
                        {
                            // Unlike the TextBox path, subscribers receive null event arguments in
                            // password mode.
                            m_TextChanged(this, null);
                        }
                    };
                m_PasswordBox.KeyDown += (sender, e) =>
                    {
                        if (m_KeyDown != null)
                        {
                            m_KeyDown(sender, e);
                        }
                    };
            }

            // Default hint styling; OnApplyTemplate later overwrites the font size with the
            // control's own.
            m_GhostText = new TextBlock() { Foreground = new SolidColorBrush(Colors.DarkGray), FontSize = 24.0f };
            m_FocusControl.GotFocus += FocusControl_GotFocus;
            m_FocusControl.LostFocus += FocusControl_LostFocus;
            // Tapping the hint moves focus to the input control, since the hint covers it.
            m_GhostText.Tap += (sender, e) =>
                {
                    if (!m_IsFocused)
                    {
                        m_FocusControl.Focus();
                    }
                };

            // Order matters: the hint is added second so it renders above the input control.
            Children.Add(m_FocusControl);
            Children.Add(m_GhostText);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Copied from the active control, which is the PasswordBox in password mode.
            m_GhostText.FontSize = m_FocusControl.FontSize;
            m_GhostText.FontFamily = m_FocusControl.FontFamily;
            m_GhostText.FontWeight = m_FocusControl.FontWeight;
        }

        /// <summary>
        /// PasswordBox exposes no selection, so password mode reports 0 and ignores writes;
        /// SelectionLength and InputScope follow the same pattern.
        /// </summary>
        public int SelectionStart
        {
            get
            {
                if (m_Password)
                {
                    return 0;
                }
                else
                {
                    return m_TextBox.SelectionStart;
                }
            }
            set
            {
                if (!m_Password)
                {
                    m_TextBox.SelectionStart = value;
                }
            }
        }

        public int SelectionLength
        {
            get
            {
                if (m_Password)
                {
                    return 0;
                }
                else
                {
                    return m_TextBox.SelectionLength;
                }
            }
            set
            {
                if (!m_Password)
                {
                    m_TextBox.SelectionLength = value;
                }
            }
        }

        public InputScope InputScope
        {
            get
            {
                if (m_Password)
                {
                    return null;
                }
                else
                {
                    return m_TextBox.InputScope;
                }
            }
            set
            {
                if (!m_Password)
                {
                    m_TextBox.InputScope = value;
                }
            }
        }

        public bool IsEnabled
        {
            get
            {
                return m_FocusControl.IsEnabled;
            }
            set
            {
                m_FocusControl.IsEnabled = value;
            }
        }

        public Brush Foreground
        {
            get
            {
                return m_FocusControl.Foreground;
            }
            set
            {
                m_FocusControl.Foreground = value;
            }
        }

        public Brush Background
        {
            get
            {
                return m_FocusControl.Background;
            }
            set
            {
                m_FocusControl.Background = value;
            }
        }

        /// <summary>
        /// Both children are measured, but only the input control's desired size is returned, so
        /// the hint never changes the panel's size.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            m_FocusControl.Measure(availableSize);
            m_GhostText.Measure(availableSize);

            if (OnMeasure != null)
            {
                OnMeasure();
            }

            return m_FocusControl.DesiredSize;
        }

        public event Action OnArrange;
        public event Action OnMeasure;

        protected override Size ArrangeOverride(Size finalSize)
        {
            m_FocusControl.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
            // The hint is offset from the top-left corner; for a 400x80 final size it is arranged
            // in Rect(22, 18, 400, 80).
            m_GhostText.Arrange(new Rect(22, 18, finalSize.Width, finalSize.Height));

            if (OnArrange != null)
            {
                OnArrange();
            }

            // RenderSize is read after Arrange, so it reflects the size just assigned.
            return m_FocusControl.RenderSize;
        }

        private bool m_Password;
        private bool m_RootFocused;
        public void Focus()
        {
            lock (m_SwitchingLock)
            {
                m_FocusControl.Focus();
            }
        }

        private bool m_IsFocused;

        /// <summary>
        /// Copies appearance from the current m_TextBox when there is one, then wires the new box's
        /// text and key events to this panel's forwarding handlers.
        /// </summary>
        private void SetupTextBox(TextBox textBox)
        {
            if (m_TextBox != null)
            {
                textBox.BorderThickness = m_TextBox.BorderThickness;
                textBox.BorderBrush = m_TextBox.BorderBrush;
                textBox.Background = m_TextBox.Background;
                textBox.Foreground = m_TextBox.Foreground;
                textBox.TextWrapping = m_TextBox.TextWrapping;
                textBox.FontSize = m_TextBox.FontSize;
                textBox.InputScope = m_TextBox.InputScope;
            }

            textBox.TextChanged += textBox_TextChanged;
            textBox.KeyDown += textBox_KeyDown;
        }

        private void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (m_KeyDown != null)
            {
                m_KeyDown(sender, e);
            }
        }

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            // Mirrors typed text into TextProperty; OnTextChanged then assigns the same string
            // back, which the property system treats as no change.
            this.Text = tb.Text;

            // Reads m_TextBox rather than the sender, so during a swap it checks the box that is
            // currently installed.
            if (!m_IsFocused && String.IsNullOrEmpty(m_TextBox.Text))
            {
                m_GhostText.Visibility = Visibility.Visible;
            }

            if (m_TextChanged != null)
            {
                m_TextChanged(this, e);
            }
        }
    }
}
