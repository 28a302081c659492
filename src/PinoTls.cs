using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Fenviria.Launcher;

public static class PinoTls
{
    /// <summary>
    /// Each entry is the Base64 SHA-256 of a certificate's SubjectPublicKeyInfo, in the form
    /// PinoSpki produces. Comparison is ordinal, so case matters.
    /// </summary>
    public static readonly IReadOnlySet<string> PinosRaiz = new HashSet<string>(StringComparer.Ordinal)
    {
        "C5+lpZ7tcVwmwQIMcRtPbsQtWLABXhQzejna0wHFr8M=",
        "diGVwiVYbubAI3RW4hB9xU8e/CH2GnkuvVFZE8zmgzI=",
        "sCkq5UWXjg+7mKu9lMhhYF5bGLsy7VI/UNW3tccdR7w=",
        "fk6IOKit1ild5647BH06ujSIq5XbCgqlbYl6ANhhi88="
    };

    /// <summary>
    /// Hashes the whole exported SPKI, not just the key bytes. So a reissued certificate with the
    /// same key keeps the same pin.
    /// </summary>
    public static string PinoSpki(X509Certificate2 cert)
        => Convert.ToBase64String(SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo()));

    // SslPolicyErrors == None: a cadeia ja foi verificada como publica/confiavel antes
    // do callback disparar; alem disso algum elemento precisa ter um pino conhecido.
    public static bool CadeiaFixada(X509Chain? chain, SslPolicyErrors erros)
    {
        if (erros != SslPolicyErrors.None || chain == null) return false;
        // Any element of the chain may match: the leaf, an intermediate or the root.
        foreach (var el in chain.ChainElements)
            if (PinosRaiz.Contains(PinoSpki(el.Certificate))) return true;
        return false;
    }
}
