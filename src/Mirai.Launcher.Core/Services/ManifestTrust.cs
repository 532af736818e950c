/*
 * Exposes a fixed PEM-encoded public key as a compile-time string constant, so code can load it
 * without reading a file or setting.
 */
namespace Mirai.Launcher.Core.Services;

public static class ManifestTrust
{
    /// <summary>
    /// The raw string literal keeps its line breaks, and because the closing quotes sit at column
    /// zero no indentation is stripped, which leaves the BEGIN and END lines intact.
    /// </summary>
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAz21mmHMrSlE0CxnzTQU0
q8Be4k5ylH4rOdseRdCu5cX4ZIhaMIJPzk31APOiUiTw6rXIdDGce47P0ZmDHoQE
pJbrxYzSigycp5NCtkGwFybL4EIaYtIqpSh0SoKCdn4Tbu3sm/Fpq6tlXA18yijD
sjkjOvcFOSVplhlELE1IGJnTkztiGm0bDNPtDNMYBfU4mrwzid1VPV00nd+ytRtC
QnP0aiJGdyvMVk2hHo9oOSoomBll9mqFtZGRDt22FJxjNPhGWSQ4yJ7uHTxjDS0V
eybjgSw+HlD7WkXbVg6Nkokut29tR8P9xcy2/GdQRYm/nLi7FQHI0V27wfGGZoFY
7EbttPyxE0SBztWMtcprl4IaBAhd5t8X5xPSxUqznNk5rKzDPYxZlQihY1t7cz+T
1jI/uEyS8Q/M3YNvhx/frgkUOViwjcPWxqoBRLnKNJgtYv1zsMW6gT8JmZXppq0k
/STKZGMaO8GKfCARsF4yQp/lbf8aGZF7Vn2E9C2rg1R7AgMBAAE=
-----END PUBLIC KEY-----
""";
}
