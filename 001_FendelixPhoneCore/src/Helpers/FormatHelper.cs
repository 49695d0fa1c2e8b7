/*
 * Static helpers for validating user input, formatting values for display and hashing text. The
 * check methods return enum values whose ordinals index matching message arrays, so an error's
 * text is read as UsernameErrorStrings[(int)error]. Phone formatting relies on RemoveNonDigits,
 * and Sha1Hash reuses one shared SHA-1 instance that it reinitializes on each call. GetValues
 * lists an enum's members through reflection.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Linq;

namespace Fendelix.Phone.Core.Helpers {
    public class FormatHelper {
        /// <summary>
        /// Each ordinal is the index of its message in UsernameErrorStrings, so reordering either
        /// the enum or the array pairs errors with the wrong text.
        /// </summary>
        public enum UsernameError { Ok, TooShort, TooLong, InvalidCharacters };
        /// <summary>
        /// Ordinals index FirstLastNameErrorStrings; TooShort is the code for a blank name rather
        /// than for a minimum length above one.
        /// </summary>
        public enum FirstLastNameError { Ok, TooShort, TooLong, SpaceInFirstName };

        public static readonly string[] UsernameErrorStrings = new string[] {
            "OK",
            "Usernames must be at least two characters long.",
            "Usernames can't be longer than twenty characters.",
            "Usernames can only contain letters, numbers, underscores, hyphens and periods."
        };
        public static readonly string[] FirstLastNameErrorStrings = new string[] {
            "OK",
            "Your name must not be blank.",
            "Your name must be less than 32 characters.",
            "Your first name cannot contain spaces."
        };

        public static readonly Regex EmailRegex = new Regex("^[A-Za-z0-9_+.-]+@([A-Za-z0-9-]+[.])+[A-Za-z][A-Za-z]+$");

        /// <summary>
        /// The * quantifier accepts an empty string, so length has to be enforced separately, which
        /// CheckUsername does before it applies this pattern.
        /// </summary>
        public static readonly Regex UsernameRegex = new Regex("^[A-Za-z0-9_.-]*$");
        /// <summary>
        /// Shared by every call to Sha1Hash, which resets it before each use.
        /// </summary>
        private static readonly SHA1Managed sha1 = new SHA1Managed();

        /// <summary>
        /// The checks run in a fixed order: minimum length, maximum length, then characters. A
        /// 25-character name that contains a space therefore reports TooLong, and null counts as
        /// TooShort.
        /// </summary>
        public static UsernameError CheckUsername(string username) {
            if (string.IsNullOrEmpty(username) || username.Length < 2) {
                return UsernameError.TooShort;
            }
            if (username.Length > 20) {
                return UsernameError.TooLong;
            }
            if (!UsernameRegex.IsMatch(username)) {
                return UsernameError.InvalidCharacters;
            }
            return UsernameError.Ok;
        }

        public static FirstLastNameError CheckFirstName(string name) {
            if (string.IsNullOrEmpty(name)) {
                return FirstLastNameError.TooShort;
            }
            if (name.Length > 32) {
                return FirstLastNameError.TooLong;
            }
            // Only the plain space character is rejected, so tabs and other whitespace pass.
            if (name.IndexOf(" ") >= 0) {
                return FirstLastNameError.SpaceInFirstName;
            }
            return FirstLastNameError.Ok;
        }

        public static FirstLastNameError CheckLastName(string name) {
            if (string.IsNullOrEmpty(name)) {
                return FirstLastNameError.TooShort;
            }
            // Unlike CheckFirstName, a value made only of whitespace such as "   " counts as
            // blank, while spaces inside the name are allowed.
            if (string.IsNullOrEmpty(name.Trim())) {
                return FirstLastNameError.TooShort;
            }
            // Length is measured on the untrimmed value, so leading and trailing whitespace counts
            // toward the 32-character limit.
            if (name.Length > 32) {
                return FirstLastNameError.TooLong;
            }
            return FirstLastNameError.Ok;
        }


        public static bool isValidEmail(string email) {
            // Regex.Match throws ArgumentNullException for a null address instead of returning
            // false.
            return EmailRegex.Match(email).Success;
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so {0x0A, 0xFF} gives "0aff".
        /// </summary>
        public static string ToHexString(byte[] data) {
            StringBuilder hex = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                hex.Append(b.ToString("x2"));
            return hex.ToString();
        }

        public static string FileSizeToString(long filesize) {
            // The thresholds are powers of 1024. For example 1536 gives "1.5 KB", 1048576 gives
            // "1.0 MB" and 1023 gives "1023 Bytes". GB uses two decimals while MB and KB use one,
            // and negative sizes fall through to the Bytes branch.
            return filesize >= 1073741824 ? string.Format("{0:0.00} GB", filesize / 1073741824D) :
                             filesize >= 1048576 ? string.Format("{0:0.0} MB", filesize / 1048576D) :
                             filesize >= 1024 ? string.Format("{0:0.0} KB", filesize / 1024D) :
                                            filesize + " " + "Bytes";
        }

        public static string FormatPhoneNumber(string phoneNumber) {
            // Keeps only the digits, so "+1 (555) 123-4567" becomes "15551234567".
            phoneNumber = RemoveNonDigits(phoneNumber);
            phoneNumber = phoneNumber.Trim();
            // An 11-digit number that starts with 1 loses that digit, so "15551234567" becomes
            // "5551234567". Numbers of any other length keep every digit.
            if (phoneNumber.Length == 11 && phoneNumber.ElementAt(0) == '1') {
                phoneNumber = phoneNumber.Substring(1);
            }
            // Fewer than seven digits yields null instead of a string, so callers must check the
            // result for null.
            if (phoneNumber.Length < 7) {
                return null;
            }
            return phoneNumber;
        }

        /// <summary>
        /// Returns the same instance when every character is a digit and a new string otherwise.
        /// char.IsDigit accepts any Unicode decimal digit, not just ASCII 0-9.
        /// </summary>
        public static string RemoveNonDigits(string text) {
            if (text == null) {
                return null;
            }
            StringBuilder digits = new StringBuilder();
            // Records whether any character was dropped, so input that is already all digits comes
            // back without building a copy.
            bool removed = false;
            for (int i = 0; i < text.Length; i++) {
                if (char.IsDigit(text.ElementAt(i))) {
                    digits.Append(text.ElementAt(i));
                    continue;
                }
                removed = true;
            }
            if (removed) {
                return digits.ToString();
            }
            return text;
        }

        public static string Sha1Hash(string text) {
            // Clears the shared instance so that state left by the previous call does not carry
            // into this hash.
            sha1.Initialize();
            byte[] hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(text));
            StringBuilder hashString = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++) {
                // The "x" format prints 0x0A as "a", so a leading "0" is added to make "0a". The
                // output matches ToHexString and is 40 characters long for SHA-1's 20 bytes.
                if (hashBytes[i] < 16) {
                    hashString.Append(0);
                }
                hashString.Append(hashBytes[i].ToString("x"));
            }
            return hashString.ToString();
        }

        public static string convertTimeToString(DateTime time, DateTime currentTime, bool shortForm) {
            // File times count 100-nanosecond ticks, so dividing by 10000 gives milliseconds. A
            // time later than currentTime gives a negative value, which lands in the first branch.
            long difference = (currentTime.ToFileTime() - time.ToFileTime()) / 10000;
            string thetime = string.Empty;

            // Anything up to two minutes (120000 ms) is shown as one minute.
            if (difference <= 120000) {
                if (shortForm) {
                    thetime = "1 min";
                } else {
                    thetime = "a minute ago";
                }
            } else if (difference < 3600000) {
                if (shortForm) {
                    thetime = (difference / 60000) + " min";
                } else {
                    thetime = (difference / 60000) + " minutes ago";
                }
            } else if (difference < 518400000) {
                string timeOfDay = time.ToString("h:mm tt");
                if(time.DayOfWeek.Equals(currentTime.DayOfWeek)) {
                    if(shortForm) {
                        thetime = timeOfDay;
                    } else {
                        thetime = "Today @ " + timeOfDay;
                    }
                } else {
                    string day = GetShortDayOfWeek(time.DayOfWeek);
                    if(shortForm) {
                        thetime = day;
                    }else {
                        thetime = day + " @ " + timeOfDay;
                    }
                }
            } else {
                // Six days or more shows the month/day/year date instead of a weekday.
                string datestr = time.ToString("M/d/yyyy");
                if(shortForm) {
                    thetime = datestr;
                }else{
                    thetime = datestr + " @ " + time.ToString("h:mm tt");
                }
            }

            return thetime;
        }

        /// <summary>
        /// Returns three-letter English abbreviations, and the empty string for a value outside the
        /// seven named days.
        /// </summary>
        public static string GetShortDayOfWeek(DayOfWeek dayOfWeek) {
            string theday = string.Empty;
            switch (dayOfWeek) {
                case DayOfWeek.Monday:
                    theday = "Mon";
                    break;
                case DayOfWeek.Tuesday:
                    theday = "Tue";
                    break;
                case DayOfWeek.Wednesday:
                    theday = "Wed";
                    break;
                case DayOfWeek.Thursday:
                    theday = "Thu";
                    break;
                case DayOfWeek.Friday:
                    theday = "Fri";
                    break;
                case DayOfWeek.Saturday:
                    theday = "Sat";
                    break;
                case DayOfWeek.Sunday:
                    theday = "Sun";
                    break;
            }
            return theday;
        }

        public static string FormatTimestamp(DateTime dateTime) {
            // A single "t" prints only the first character of the AM/PM designator, so 3:05 PM
            // becomes "3:05P" under a culture that uses "PM".
            return dateTime.ToString("h:mmt");
        }

        public static T[] GetValues<T>() {
            Type enumType = typeof(T);
            // Ensures that only enum types reach the reflection below, and throws
            // ArgumentException for any other type.
            if (!enumType.IsEnum) {
                throw new ArgumentException("Type '" + enumType.Name + "' is not an enum");
            }

            // Enum members are static literal fields, while the instance field that holds an
            // enum's underlying value is not literal, so this filter keeps only the members.
            // GetValue on a static field ignores its argument.
            var list = from field in enumType.GetFields()
                       where field.IsLiteral
                       select field.GetValue(enumType);

            // Unboxes each member value into T and collects the values into an array.
            return list.Select(value => (T)value).ToArray();
        }
    }
}
