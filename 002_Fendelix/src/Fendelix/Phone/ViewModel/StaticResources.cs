/*
 * Gives static access to localized strings from a single embedded resource table and turns stanza
 * error codes into user-facing messages. The static constructor builds the table once, before any
 * lookup.
 */
using System.Text;
using System.Resources;
using System.Reflection;
using Fendelix.Protocol;

namespace Fendelix.Phone.ViewModel
{
	public class StaticResources
	{
		/// <summary>
		/// Used by every lookup and assigned only in the static constructor.
		/// </summary>
		public static ResourceManager Resources { get; private set; }
		
		/// <summary>
		/// Strings are looked up in the embedded "Fendelix.Phone.StringResources" table for the
		/// current UI culture.
		/// </summary>
		static StaticResources()
		{
			Resources = new ResourceManager("Fendelix.Phone.StringResources", Assembly.GetExecutingAssembly());
		}

		public static string GetString(string name)
		{
			return Resources.GetString(name);
		}

		public static string GetFormattedString(string name, params object[] args)
		{
			return string.Format(GetString(name), args);
		}
		
		/// <summary>
		/// Timeout and Duplicate map to fixed strings. WebServiceFailure casts the context to
		/// string and inserts it into a format string. Any other code returns errorText, or the
		/// unknown-error string when errorText is null.
		/// </summary>
		public static string GetDefaultStanzaErrorMessage(int errorCode, string errorText, object errorContext)
		{
			switch ((StanzaErrorCode)errorCode)
			{
				case StanzaErrorCode.Timeout:
					return GetString("StanzaFailed_Timeout");
				case StanzaErrorCode.WebServiceFailure:
					return GetFormattedString("StanzaFailed_TextError", (string)errorContext);
				case StanzaErrorCode.Duplicate:
					return GetString("StanzaFailed_Duplicate");
				default:
					return errorText ?? GetString("StanzaFailed_Unknown");
			}
		}
	}
}
