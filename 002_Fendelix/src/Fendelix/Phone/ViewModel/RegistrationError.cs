/*
 * Lists the registration fields an error can refer to, plus GeneralError, with values running from
 * FirstName = 0 to GeneralError = 5.
 */
using System.IO.IsolatedStorage;
using System.Security.Cryptography;

using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using Fendelix.Phone.Core.Net;
using Fendelix.Phone.Core.Stanzas;
using Fendelix.Phone.Core.Storage;
using Fendelix.Phone.ViewModel;
using Microsoft.Phone.Shell;

namespace Fendelix.Phone.ViewModel
{
    public enum RegistrationError
    {
        FirstName = 0,
        LastName,
        Email,
        Username,
        Password,
        GeneralError
    }
}
