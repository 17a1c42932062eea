// Stands in for Donaubauer.Licensing, the maker's licence signature check, which can't be had here.
// It refuses every key: no key, setting or date lets a licence pass.
using System.Xml;

namespace Donaubauer
{
    /// <summary>
    ///     The licence signature check.
    /// </summary>
    public class Licensing
    {
        /// <summary>Checks the signature of a licence key. The stand-in refuses every key and never throws.</summary>
        /// <param name="key">The licence key.</param>
        /// <param name="doc">The licence document of a valid key; always null.</param>
        /// <returns>Always false.</returns>
        public bool CheckLicenceSignatureOnly(string key, out XmlDocument doc)
        {
            doc = null;
            return false;
        }
    }
}
