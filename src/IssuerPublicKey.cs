/*
 * Holds an RSA public key as an XML RSAKeyValue string, the text format that RSA.FromXmlString
 * reads from .NET's System.Security.Cryptography.
 */
using System.Security.Cryptography;

internal static class IssuerPublicKey {
    /// <summary>
    /// Only the Modulus and Exponent elements are present, so a key loaded from this string has no
    /// private parameters.
    /// </summary>
    internal const string Value =
        "<RSAKeyValue>" +
        "<Modulus>wqY108GQDItUn9L4H0NscOYouXgk1xVxj9Rm1XgpJKWBfP1nInB3PuY0HxBFGD7hjdUmS/05Nui2EbIg7Mu" +
        "e0NN17DaGtDoU5yI6vGBk6Dk/tcumHIaShbE65eGd8akHht6QRqFKpQB5hLfgJv7biYncy25FXPvXDzOt8nfOtw3d9" +
        "T4uPWCYWUyL6pluBoLbOicetqzTA2HvF3L1ZXt4KCRgav6nNyQ395wQeCn4VtSCXeHzVkY+EDZG+JGM9GeU2TVBTUG" +
        "vFaPNZsmY9QuuHPP/rYAT7Ok0ZcnIAbBvTHSZXMeWF0tXERpRUkNLHaU6vhgWumQ66lTDeSFe31kNI1+N68s5AEgEO" +
        "a7UQT7lhn2ubwfWt9a+4tm+C36vVi3gPkV8EN3Yri7GkGlEHUYGb+md8iq7G81sOOr3jG5DovzAO29GTyuf7FX27xv" +
        "pLZJ7uTsgfNmseDjOfXt7xWAgXThJUyTUMY4pvpri/eapVVmUOeA/8gOipwxdM4oteRiN</Modulus>" +
        "<Exponent>AQAB</Exponent>" +
        "</RSAKeyValue>";
}
