using TorroZo.DTOs.Customers;

namespace TorroZo.DTOs.Auth;

/// <summary>A customer's sign-in; Username is the email.</summary>
public class LoginRequestDto
{
    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}

/// <summary>A signed access token and the customer it was issued to.</summary>
public class LoginResponseDto
{
    public string Token { get; set; } = string.Empty;

    public string TokenType { get; set; } = string.Empty;

    public DateTime ExpiresAt { get; set; }

    public CustomerDto User { get; set; } = new();
}
