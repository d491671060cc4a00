/*
 * Request record pairing an admin PIN with the targeted credential id.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalteTor.Edge.Core
{
    public sealed record PatternResetRequest(string AdminPin, long CredentialId);
}
