/*
 * Declares a class whose only member is an empty constructor.
 */
using Windows.Storage;
using Windows.Foundation;

using static System.Net.WebRequestMethods;

namespace EvteMex
{
    public class TextureUpload
    {
        public TextureUpload()
        {

        }
    }
}
