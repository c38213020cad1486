/*
 * Holds the RSA public key in PEM form that CheckCoreAsync imports with ImportFromPem to verify
 * update manifest signatures.
 */
namespace VelbeDor;

internal static class UpdateTrust
{
    /// <summary>
    /// CheckAsync refuses every check while this text is empty or whitespace, and replacing it
    /// changes which signatures verify.
    /// </summary>
    internal const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA3C7mF6yTKb/0IqY5roMA\n" +
        "RaMa53rCyq6UBQ5ITXqf1QeaUGfPzqxEvKpBuKvhYLf43TV3Z+jgcVEhspmXBSRN\n" +
        "dAfl2s+INh0a3f7n+eB4OF76S/WEnZhaVT6ev97nvd+jZQIIbd7PoibUxFlndB8J\n" +
        "55zCqNr3EZ8t8bwLJbshsIQWhFCCFdJqfzSiHBnVjor3SLI25XfSlMDehnZSd2OF\n" +
        "/q31WGt9e4WP4CGvz5MbGyqdFycRdRHx4fkcqbBsu8P1/y43xyleM/chZ0O1SN81\n" +
        "ude6BUQaD7BIaja2oQy5MEQSliUmg9ej9DK2keyoxoa4Z81tnXqltaJu2eYKQyir\n" +
        "VtKplESlny3gtns4W+CmyeqXlZ67TMZw6C3Q8HijLuS59zeqQc0SPYFhtZo/aqkH\n" +
        "RBOMyNF4f+hSj/s3B7rIYrlFBx+B483MnkDZZu8WVDqFIJhd1/Ie3zcfPBYczmcX\n" +
        "8ZaPUQ0po5/E9TruAWEHrk44xsE+XLjZpU8CDgxPmQJdAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";
}
