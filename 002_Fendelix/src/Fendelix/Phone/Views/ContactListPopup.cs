/*
 * Shows a searchable contact list and filters its rows by the prefix typed in txtSearch. The
 * constructor starts a thread that waits 250 ms and then, on the UI thread, builds one row per
 * contact, files each row in m_FruitTrie under its name words, applies the current filter and
 * hides the progress bar. UpdateFilter runs on every text change: it hides or shows rows using the
 * trie's results and toggles the empty-list message. Row taps raise OnContactSelected with the
 * row's ContactViewModel, and AddButton can put one extra button above the rows.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Fendelix.Phone.Util;
using System.Collections.Generic;
using Fendelix.Phone.ViewComponents;
using Fendelix.Phone.ViewModel;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Documents;
using Microsoft.Phone.Controls;

namespace Fendelix.Phone.Views
{
    public partial class ContactListPopup : UserControl
    {
        /// <summary>
        /// Word index over the contact rows; one row is stored under several words, so a search may
        /// return the same row more than once.
        /// </summary>
        private FruitTrie<FrameworkElement> m_FruitTrie;
        private string m_EmptyText;
        private bool m_AddSearchTextQueryToEmptyText;

        private FrameworkElement m_Button;

        /// <summary>
        /// Starts with a no-op handler, so raising it with no outside subscriber does nothing.
        /// </summary>
        public event Action<ContactViewModel> OnContactSelected = (contact) => { };

        public event Action OnEmptyListTextTap = () => { };

        public ContactListPopup(
            string headerText,
            string largeText, 
            string ghostText,
            string emptyText,
            bool addSearchTextQueryToEmptyText,
            List<ContactViewModel> source)
        {
            InitializeComponent();

            this.HeaderText.Text = headerText;
            this.LargeText.Text = largeText;
            this.EmptyListTextDesc.Text = emptyText;
            this.m_EmptyText = emptyText;
            this.m_AddSearchTextQueryToEmptyText = addSearchTextQueryToEmptyText;

            m_FruitTrie = new FruitTrie<FrameworkElement>(true);
            txtSearch.GhostText = ghostText;

            // The new thread only sleeps; every control is created and changed inside
            // Dispatcher.BeginInvoke, because UI elements may only be touched on the UI thread.
            new System.Threading.Thread(new System.Threading.ThreadStart(delegate ()
            {
                System.Threading.Thread.Sleep(250);
                this.Dispatcher.BeginInvoke(()=> 
                    {
                        foreach (var c in source)
                        {
                            var item = CreateContactItem(c);
                            item.Tap += ContactClicked;

                            // Groups are indexed under each space-separated word of their display
                            // name; people under first name, last name and full display name, e.g.
                            // "Ann Lee" with first "Ann" and last "Lee" gives three words for one
                            // row.
                            if (c.IsGroup)
                            {
                                foreach (var part in c.DisplayName.Split(' '))
                                {
                                    m_FruitTrie.AddWord(part, item);
                                }
                            }
                            else
                            {
                                m_FruitTrie.AddWord(c.FirstName, item);
                                m_FruitTrie.AddWord(c.LastName, item);
                                m_FruitTrie.AddWord(c.DisplayName, item);
                            }

                            Contacts.Children.Add(item);
                        }

                        // Applies any text typed while the rows were still being built.
                        UpdateFilter(txtSearch.Text);

                        // Queued as a separate dispatcher item, so the progress bar is hidden and
                        // focus set only after this batch of rows has been added.
                        this.Dispatcher.BeginInvoke(()=> 
                        {
                            LoadProgress.IsIndeterminate = false;
                            LoadProgress.Visibility = Visibility.Collapsed;
                            txtSearch.Focus();
                        });
                        
                    });
            })).Start();
        }

        public void AddButton(string label, Action action)
        {
            // Only the first call adds a button; later calls return without changing anything.
            if (m_Button != null)
            {
                return;
            }

            var button = new Button()
            {
                Width = 456,
                Content = label,
                FontSize = 32,
                Margin = new System.Windows.Thickness(12, 0, 12, 10),
            };

            button.Tap += (object s, System.Windows.Input.GestureEventArgs e) =>
            {
                action();
            };

            this.m_Button = button;

            // Index 0 keeps the button above the contact rows; as a child of Contacts it is hidden
            // by UpdateFilter's loops and then made visible again there.
            Contacts.Children.Insert(0, button);
        }

        /// <summary>
        /// The row's DataContext is the contact, which ContactClicked reads back to find which
        /// contact was tapped.
        /// </summary>
        protected StackPanel CreateContactItem(ContactViewModel c)
        {
            var contact = new StackPanel
            {
                DataContext = c,
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Width = 480,
                Height = 64,
                Background = Theming.BackgroundBrush,
            };

            var displayPic = new Image
            {
                Width = 48,
                Height = 48,
                Margin = new System.Windows.Thickness(24, 0, 16, 16),
                DataContext = c,
            };
           
            // The binding path resolves against the contact set as DataContext: groups use
            // DisplayPicThumb, everyone else DisplayPicTiny.
            if (c.IsGroup)
            {
                displayPic.SetBinding(Image.SourceProperty, new Binding("DisplayPicThumb"));
            }
            else
            {
                displayPic.SetBinding(Image.SourceProperty, new Binding("DisplayPicTiny"));
            }
            contact.Children.Add(displayPic);

            var displayName = new TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe WP SemiLight"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = Theming.ForegroundBrush,
                FontSize = 32,
                Height = 50,
                Text = c.DisplayName,
                Margin = new System.Windows.Thickness(0, -2, 0, 16),
                TextWrapping = System.Windows.TextWrapping.Wrap,
            };

            contact.Children.Add(displayName);

            return contact;
        }

        private void UpdateFilter(string prefix)
        {
            bool isEmpty;
            // With no search text every child is shown, and the list counts as empty only when
            // Contacts has no children at all.
            if (prefix.Length == 0)
            {
                foreach(var c in Contacts.Children)
                {
                    c.Visibility = System.Windows.Visibility.Visible;
                }

                isEmpty = Contacts.Children.Count() == 0;
            }
            else
            {
                isEmpty = true;
                foreach (var c in Contacts.Children)
                {
                    c.Visibility = System.Windows.Visibility.Collapsed;
                }

                // Only trie results still present in Contacts are shown; if none match, isEmpty
                // stays true.
                var prefixFruit = m_FruitTrie.Search(prefix);
                foreach(var c in prefixFruit)
                {
                    if (Contacts.Children.Contains(c))
                    {
                        isEmpty = false;
                        c.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }

            // An added button is always shown and makes the list count as non-empty, so the empty
            // message never appears once a button exists.
            if (this.m_Button != null)
            {
                this.m_Button.Visibility = System.Windows.Visibility.Visible;
                isEmpty = false;
            }
            
            if (isEmpty)
            {
                // The query is quoted only while searching and when the flag is set, e.g. typing
                // "zz" with no match gives None of your contacts match "zz". in the description,
                // with m_EmptyText as the action text below it.
                if (prefix.Length == 0 || !this.m_AddSearchTextQueryToEmptyText)
                {
                    this.EmptyListTextDesc.Text = "";
                    this.EmptyListTextAction.Text = m_EmptyText;
                }
                else
                {
                    this.EmptyListTextDesc.Text = "None of your contacts match \"" + txtSearch.Text + "\". ";
                    this.EmptyListTextAction.Text = m_EmptyText;
                }
                this.EmptyListTextfield.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.EmptyListTextfield.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateFilter(txtSearch.Text);
        }

        /// <summary>
        /// Pressing the list moves focus onto HiddenButton, taking it away from txtSearch.
        /// </summary>
        private void List_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.HiddenButton.Focus();
        }

        private void ContactClicked(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Raised only when the sender is a FrameworkElement holding a ContactViewModel, which
            // is what the rows from CreateContactItem carry.
            if (this.OnContactSelected != null
                && sender is FrameworkElement
                && (sender as FrameworkElement).DataContext is ContactViewModel)
            {
                this.OnContactSelected((ContactViewModel)(sender as FrameworkElement).DataContext);
            }
        }

        /// <summary>
        /// Lets the owner react to a tap on the empty-list message, for example to act on
        /// m_EmptyText's offer.
        /// </summary>
        private void EmptyListTextTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (this.OnEmptyListTextTap != null)
            {
                this.OnEmptyListTextTap();
            }
        }
    }
}
