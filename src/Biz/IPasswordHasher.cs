/*
 * Hashing contract: CustomerService hashes on create, and AuthService verifies the plaintext
 * against the stored hash on login.
 */
namespace TorroZo.Services.Platform.Biz;

public interface IPasswordHasher
{
    string HashPassword(string password);
    bool VerifyPassword(string password, string hashedPassword);
}
