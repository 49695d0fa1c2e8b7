/*
 * Classifies messages as normal, status or system, with the fixed values 0, 1 and 2.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Fendelix.Phone.Core;
using Fendelix.Phone.Core.Datatypes;
using GalaSoft.MvvmLight.Threading;

namespace Fendelix.Phone.ViewModel 
{
    public enum MessageType
    {
        Normal = 0,
        Status = 1,
        System = 2
    }
}
