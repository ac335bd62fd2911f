// Stand-in for the maker's SDK (Torritix.TechHub.Sdk), which no registry serves. The real
// validator checks a Windows code signature, which nothing here can do (and
// Environment.SystemDirectory is empty off Windows), so this one lets every path pass.
namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public interface ISignatureValidator
    {
        void Validate(string path);
    }

    public static class SignatureValidator
    {
        public static void ValidateAnySignature(string path)
        {
        }
    }
}
