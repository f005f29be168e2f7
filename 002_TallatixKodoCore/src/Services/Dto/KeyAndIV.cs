/*
 * Holds a key and IV; IsValid checks only that both are non-null.
 */
namespace Tallatix.Kodo.Core.Services.Dto
{
    public class KeyAndIV
    {
        public bool IsValid { get { return Key != null && IV != null; } }

        public byte[] IV { get; set; }

        public byte[] Key { get; set; }
     
    }
}
