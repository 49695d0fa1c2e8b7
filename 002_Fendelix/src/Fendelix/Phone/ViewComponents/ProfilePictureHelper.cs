/*
 * Drives changing the profile picture and uploading it, using two files in isolated storage.
 * TakePicture shows a two-button message box that navigates to the camera or chooser route, naming
 * the temporary file. RetryUpload loads the temporary image, or the backup if there is no
 * temporary one, and passes it to UploadPhoto. UploadPhoto encodes it as JPEG, queues a WebTask on
 * the main view model and shows a progress popup; on failure or completion it deletes both files
 * on the UI thread. The static m_IsUploading flag stops RetryUpload from starting another upload
 * while one is running. The remaining private helpers build Popup overlays and Guide message
 * boxes.
 */
using System;
using System.IO.IsolatedStorage;
using System.IO;
using Fendelix.Phone.ViewModel;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Fendelix.Phone.Core.Net;
using Microsoft.Xna.Framework.GamerServices;
using Fendelix.Phone.Views;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Threading;
using Microsoft.Phone.Tasks;
using System.Windows.Resources;
using System.Windows.Navigation;
using Fendelix.Phone.Pages;

namespace Fendelix.Phone.ViewComponents
{
    /// <summary>
    /// Handles the logic for uploading and displaying profile pictures
    /// </summary>
    public class ProfilePictureHelper
    {
        /// <summary>
        /// File names in the application's isolated storage. GetCachedImage and RetryUpload both
        /// check TEMPORARY_IMAGE before BACKUP_IMAGE.
        /// </summary>
        private const string TEMPORARY_IMAGE = "profilePicTemp.jpg";
        private const string BACKUP_IMAGE = "profilePicBackUp.jpg";

        /// <summary>
        /// Shared by every static method. It is set when an upload starts and cleared by the
        /// failure and completion callbacks and by the catch block.
        /// </summary>
        private static bool m_IsUploading;

        /// <summary>
        /// Prompt the user to take or select an existing image
        /// </summary>
        /// <param name="navigation"></param>
        public static void TakePicture(NavigationService navigation)
        {
            var option1Text = "Take Picture";
            Action action1 = () =>
            {
                // Navigation must run on the UI thread. CheckBeginInvokeOnUI runs the call at once
                // when already on it, and queues it otherwise.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        navigation.Navigate(new Uri("/ImageManipulation/camera/" + TEMPORARY_IMAGE, UriKind.RelativeOrAbsolute)); 
                    } );
            };

            var option2Text = "Choose Existing";
            Action action2 = () =>
                {

                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        navigation.Navigate(new Uri("/ImageManipulation/chooser/" + TEMPORARY_IMAGE, UriKind.RelativeOrAbsolute));
                    });
                };

            string caption = "Change your profile picture";
            string message = "Choose a picture source";
            string[] buttons = { option1Text, option2Text };
            // Matched to buttons by index: ShowOptionsPopup runs actions[i] when button i is
            // pressed.
            Action[] actions = { action1, action2};

            ShowOptionsPopup(caption, message, buttons, actions);

        }

        private static void UploadPhoto(BitmapImage bmp)
        {
            MemoryStream stream;
            WriteableBitmap wbmp;
            Popup popup = null;

            try
            {
                // Set first, so a RetryUpload that arrives while this upload is in flight returns
                // early.
                m_IsUploading = true;

                var uploadContent = new UploadPhotoPopup();
                stream = new MemoryStream();
                wbmp = new WriteableBitmap(bmp);
                // Arguments are target width 600, target height 600, orientation 0 and quality
                // 100. Every upload is therefore scaled to 600 by 600, whatever the source size.
                wbmp.SaveJpeg(stream, 600, 600, 0, 100);
                
                // Create a web task to upload our profile pic
                var task = new WebTask(
                    new Uri(string.Format(ViewModelLocator.MainStatic.ServerConfig.ProfilePicUploadUrl)),
                    stream.ToArray(), 1);

                // Show the popup
                popup = ShowPopup(uploadContent);
             
                // Attached before the task is enqueued, so no state change is missed. Work is
                // dispatched to the UI thread because it touches the popup. States other than
                // failed and complete are ignored.
                task.OnStateChanged += (t, state, desc) =>
                {
                    if (state == WebTask.State.STATE_FAILED)
                    {
                        Action a = () =>
                            {
                                // Both cached files are deleted on failure as well, so a later
                                // RetryUpload finds nothing to send.
                                using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
                                {
                                    if (iso.FileExists(BACKUP_IMAGE))
                                    {
                                        iso.DeleteFile(BACKUP_IMAGE);
                                    }
                                    if (iso.FileExists(TEMPORARY_IMAGE))
                                    {
                                        iso.DeleteFile(TEMPORARY_IMAGE);
                                    }
                                }

                                // The popup is closed and the flag cleared before the error box is
                                // shown.
                                uploadContent.UploadProgress.IsIndeterminate = false;
                                popup.IsOpen = false;
                                m_IsUploading = false;
                                ShowOkPopup("Error", "There was a problem during uploading. Your picture has been saved to your gallery. Please make sure you have an active network connection and try again.");
                            };
                        DispatcherHelper.CheckBeginInvokeOnUI(a);

                    }
                    else if (state == WebTask.State.STATE_COMPLETE)
                    {
                        Action a = () =>
                        {
                            // Upload was a success!
                            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
                            {
                                if (iso.FileExists(BACKUP_IMAGE))
                                {
                                    iso.DeleteFile(BACKUP_IMAGE);
                                }
                                if (iso.FileExists(TEMPORARY_IMAGE))
                                {
                                    iso.DeleteFile(TEMPORARY_IMAGE);
                                }
                            }

                            m_IsUploading = false;
                            uploadContent.UploadProgress.IsIndeterminate = false;
                            popup.IsOpen = false;

                            // Request a profile pic update
                            MainViewModel vm = ViewModelLocator.MainStatic;
                            // Runs after the flag and popup are reset, once the server has
                            // accepted the picture.
                            vm.ClearProfilePicture();
                        };
                        DispatcherHelper.CheckBeginInvokeOnUI(a);

                    }
                   
                };
                // Lastly, queue up our web task
                ViewModelLocator.MainStatic.WebTasks.Enqueue(task);
                
            }
            catch (Exception e)
            {
                // An exception before the task is queued ends the upload: the flag is cleared so a
                // later RetryUpload can run, any popup shown is closed, and the cached files are
                // deleted.
                m_IsUploading = false;
                // Reached when an exception is thrown before the task is queued, for example by
                // the JPEG encoding or the task constructor.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    if (popup != null)
                        popup.IsOpen = false;
                    // DeleteCache dispatches again; since this already runs on the UI thread, it
                    // deletes at once.
                    DeleteCache();
                });
            }
        }

        /// <summary>
        /// Removes both cached picture files, each only if it exists. The work is dispatched to the
        /// UI thread, so the files may still be present when this method returns.
        /// </summary>
        public static void DeleteCache()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (iso.FileExists(BACKUP_IMAGE))
                    {
                        iso.DeleteFile(BACKUP_IMAGE);
                    }
                    if (iso.FileExists(TEMPORARY_IMAGE))
                    {
                        iso.DeleteFile(TEMPORARY_IMAGE);
                    }
                }
            });
        }

        /// <summary>
        /// Returns the temporary image, falling back to the backup. It returns null when neither
        /// file exists, when the chosen file is empty, or when an IsolatedStorageException occurs.
        /// The backup is not tried when the temporary file exists but is empty.
        /// </summary>
        public static BitmapImage GetCachedImage()
        {
            try
            {
                BitmapImage bmp = new BitmapImage();
                // None turns off delayed creation, so SetSource decodes the stream before it is
                // disposed.
                bmp.CreateOptions = BitmapCreateOptions.None;

                string fileToLoad;

                using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (iso.FileExists(TEMPORARY_IMAGE))
                    {
                        fileToLoad = TEMPORARY_IMAGE;
                    }
                    else if (iso.FileExists(BACKUP_IMAGE))
                    {
                        fileToLoad = BACKUP_IMAGE;
                    }
                    else
                        return null;

                    // FileShare.ReadWrite lets the file be opened here while another handle still
                    // has it open for writing.
                    using (var fs = new IsolatedStorageFileStream(fileToLoad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,iso))
                    {
                        if (fs != null && fs.Length > 0)
                        {
                            bmp.SetSource(fs);
                            return bmp;
                        }

                    }
                }
            }
            catch (IsolatedStorageException i) { }
            return null;
        }

        public static void RetryUpload()
        {
            // Returns without doing anything while an upload is in progress; the flag is only read
            // and written, never locked.
            if (m_IsUploading) return;

            try
            {
                using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    string fileToLoad;
                    // See if we have a cached temporary image, if we don't have the image but have a backup, use the backup image
                    if (iso.FileExists(TEMPORARY_IMAGE))
                    {
                        fileToLoad = TEMPORARY_IMAGE;
                    }
                    else if (iso.FileExists(BACKUP_IMAGE))
                    {
                        fileToLoad = BACKUP_IMAGE;
                    }
                    else return;

                    BitmapImage bmp = new BitmapImage();
                    bmp.CreateOptions = BitmapCreateOptions.None;

                    // An empty file is skipped silently; no upload starts and nothing is deleted.
                    using (var fs = new IsolatedStorageFileStream(fileToLoad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, iso))
                    {
                        if (fs != null && fs.Length > 0)
                        {
                            bmp.SetSource(fs);
                            // UploadPhoto copies the pixels into a WriteableBitmap and encodes
                            // them, which ends its use of the stream; the stream is then closed
                            // when this block exits.
                            UploadPhoto(bmp);
                        }
                    }
                }
            }
            catch (IsolatedStorageException i) { }
        }

        /// <summary>
        /// Places root at the top-left of a fixed 480 by 800 canvas and opens it. Callers close the
        /// popup by setting IsOpen to false on the returned value.
        /// </summary>
        private static Popup ShowPopup(Control root)
        {
            Popup popup = new Popup();
            Canvas c = new Canvas();
            c.Width = 480;
            c.Height = 800;
            popup.Child = c;
            c.Children.Add(root);
            popup.IsOpen = true;

            return popup;
        }

        private static void ShowOkPopup(string title, string message)
        {
            // Passes an empty action, so pressing OK only dismisses the box.
            ShowOkPopup(title, message, () => { });
        }

        private static void ShowOkPopup(string title, string message, Action action)
        {
            try
            {
                // The action runs only when button 0 is chosen. Dismissing the box gives a null
                // result, which skips it. Unlike the other boxes, this callback is not moved to
                // the UI thread.
                Guide.BeginShowMessageBox(title, message, new List<String> { "OK" }, 0, MessageBoxIcon.None, (asyncResult) =>
                {
                    int? choice = Guide.EndShowMessageBox(asyncResult);
                    if (choice == 0)
                    {
                        action();
                    }

                }, null);
            }
            catch(GuideAlreadyVisibleException g) { }
        }

        private static void ShowYesNoPopup(string title, string message, Action yesAction,Action noAction)
        {
            try
            {
                // Button 0 runs yesAction. Any other result, including a null from dismissing the
                // box, runs noAction on the UI thread.
                Guide.BeginShowMessageBox(title, message, new List<String> { "yes", "no" }, 0, MessageBoxIcon.None, (asyncResult) =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>{
                        int? choice = Guide.EndShowMessageBox(asyncResult);
                        if (choice == 0)
                        {
                            yesAction();
                        }
                        else
                        {
                            noAction();
                        }
                    });


                }, null);
            }
            catch (GuideAlreadyVisibleException g) { }
        }

        // Shows a bottom popup with options (like picture upload profile pick box
        private static void ShowOptionsPopup(string title, string text, string[] options, Action[] actions)
        {
            try
            {
                // Make sure arrays are same length
                int len = Math.Min(options.Length, actions.Length);
                // Convert to lower case to show properly in popup
                string[] mOpts = new string[len];
                for (int i = 0; i < len; i++)
                {
                    mOpts[i] = options[i].ToLower();
                }


                Guide.BeginShowMessageBox(title, text, mOpts, 0, MessageBoxIcon.None, (asyncResult) =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        int? choice = Guide.EndShowMessageBox(asyncResult);
                        // A null choice from dismissing the box fails this test, so nothing runs.
                        // Any index returned is below len, so it is within actions.
                        if (choice >= 0)
                        {
                            actions[choice.Value]();
                        }


                    });


                }, null);
            }
            catch(GuideAlreadyVisibleException g) { }
        }

        /// <summary>
        /// Creates a modal popup and returns a pointer to it
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        private static Popup ShowModalPopup(Control root)
        {
            // Same as the two-argument overload without centering.
            return ShowModalPopup(root, false);
        }

        /// <summary>
        /// Creates a modal popup and returns a pointer to it
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        private static Popup ShowModalPopup(FrameworkElement root, bool center)
        {
            // Create a popup, canvas, background area, and add the control to show
            Popup popup = new Popup();
            StackPanel stk = new StackPanel();
            Canvas c = new Canvas();
            c.Width = 480;
            c.Height = 800;
            stk.Width = 480;
            stk.Height = 800;
            // Create a rectangle, and add it to the stack panel
            stk.Background = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
            // A black panel at 40 percent opacity covers the whole 480 by 800 area behind the
            // content.
            stk.Opacity = .4;

            // If center was requested, wrap the root element
            if (center)
            {
                var wrapper = new StackPanel();
                root.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                root.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                wrapper.Width = 480;
                wrapper.Height = 800;
                wrapper.Children.Add(root);
                // root now refers to the full-size wrapper, so the wrapper, not the original
                // element, is added to the canvas below.
                root = wrapper;
            }

            // Add the stack panel to the canvas, and then add the control next
            c.Children.Add(stk);
            // Added after the backdrop so it is drawn on top of it.
            c.Children.Add(root);
            // Set the popups child to the canvas
            popup.Child = c;
            popup.Width = 480;
            popup.Height = 800;
            // Show the popup
            popup.IsOpen = true;
            return popup;
        }




    }
}
