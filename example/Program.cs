/*
 * Runs the host's half of a sign-in with a proof key. It makes a random verifier and its SHA-256
 * challenge, and gives SignIn only the challenge. It prints the redirect URL and every code that
 * SignIn returns. It then redeems the first code with the client secret and the verifier, and
 * prints the tokens and claims, so the verifier has to be kept between the two calls.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using ACEOidcClient;
using Microsoft.IdentityModel.Tokens;

namespace Example
{
    // Does the host application's part: signs its user in, then redeems the first code.
    // Usage: Example.exe <authority> <clientId> <clientSecret> [numberOfAuthenticationCodes]
    public static class Program
    {
        public static void Main(string[] args)
        {
            var verifierBytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(verifierBytes);
            }
            // The 32 random bytes encode to a 43-character Base64url verifier, because the encoder
            // drops the padding.
            var codeVerifier = Base64UrlEncoder.Encode(verifierBytes);
            var codeChallenge = Base64UrlEncoder.Encode(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(codeVerifier)));
            // The optional fourth argument sets how many codes to request, and one code is
            // requested without it; a value that is not a number makes int.Parse throw.
            var numberOfAuthenticationCodes = args.Length > 3 ? int.Parse(args[3]) : 1;

            var client = new AceOpenIdConnectClient();
            var signIn = client.SignIn(args[0], args[1], codeChallenge, numberOfAuthenticationCodes: numberOfAuthenticationCodes);
            Console.WriteLine($"RedirectUrl: {signIn.RedirectUrl}");
            foreach (var code in signIn.AuthenticationCodes)
            {
                Console.WriteLine($"AuthenticationCode: {code}");
            }

            // Only the first code is redeemed, together with the redirect URL that SignIn reported
            // for it.
            var tokens = client.ValidateCode(args[0], args[1], args[2], codeVerifier, signIn.AuthenticationCodes[0], signIn.RedirectUrl);
            Console.WriteLine($"AccessToken: {tokens.AccessToken}");
            Console.WriteLine($"IdentityToken: {tokens.IdentityToken}");
            foreach (var claim in tokens.Claims)
            {
                Console.WriteLine($"Claim: {claim.Type}={claim.Value}");
            }
        }
    }
}
