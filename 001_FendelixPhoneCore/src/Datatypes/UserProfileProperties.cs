/*
 * Lists user profile fields, from first name through email state to push preview.
 */
namespace Fendelix.Phone.Core.Datatypes
{
    public enum UserProfileProperties
    {
        FirstName,
        DisplayName,
        LastName,
        Username,
        PhotoUrl,
        Email,
        EmailConfirmed,
        PushPreview
    }
}
