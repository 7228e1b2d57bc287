namespace Seldevel.Licensing
{
    using Remoting;

    /// <summary>
    /// Why a licence key was rejected; None for a key that was not rejected.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public enum InvalidReason
    {
        None,
        InvalidKeyString,
        WrongProduct
    }
}
