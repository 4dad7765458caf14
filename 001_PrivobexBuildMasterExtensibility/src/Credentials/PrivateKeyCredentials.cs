using System.ComponentModel;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Credentials
{
    /// <summary>
    /// A user name with an SSH key pair: the public key (the key blob of an authorized-keys line) and the private key.
    /// </summary>
    [ScriptAlias("PrivateKey")]
    [DisplayName("Private Key")]
    [Description("A user name with an SSH key pair.")]
    [CustomEditor(typeof(PrivateKeyCredentialsEditor))]
    public sealed class PrivateKeyCredentials : ResourceCredentials
    {
        [Persistent]
        public string UserName { get; set; }
        [Persistent]
        public byte[] PublicKey { get; set; }
        [Persistent(Encrypted = true)]
        public byte[] PrivateKey { get; set; }
    }
}
