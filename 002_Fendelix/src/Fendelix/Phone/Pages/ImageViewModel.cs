/*
 * Thin view model over a CacheManager that reads and stores large pictures by token.
 */
using GalaSoft.MvvmLight.Ioc;
using System.Windows.Media.Imaging;
using Fendelix.Phone.ViewModel;
namespace Fendelix.Phone.Pages
{
    public class ImageViewModel : ViewModelExtensions
    {
        private CacheManager m_Cache;

        public CacheManager Cache
        {
            get { return m_Cache; }
        }

        public ImageViewModel(CacheManager cache)
        {
            m_Cache = cache;
        }

        /// <summary>
        /// Reads append ".lg" to the token, while SaveImage passes the token unchanged to
        /// SaveLargePicture.
        /// </summary>
        public BitmapImage GetImage(string token)
        {
            return m_Cache.GetLargePicture(token + ".lg");
        }

        public byte[] GetData(string token)
        {
            return m_Cache.GetBitmapBytes(token + ".lg");
        }

        public void SaveImage(string token, byte[] data)
        {
            m_Cache.SaveLargePicture(token, data);
        }
    }
}
