using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Foundation;
using Windows.Web.Http;
using Windows.Web.Http.Filters;

using static System.Net.WebRequestMethods;

namespace EvteMex
{
    /// <summary>
    /// Has no fields or members; constructing it has no effect.
    /// </summary>
    public class TextureUpload
    {
        public TextureUpload()
        {

        }
    }
}
