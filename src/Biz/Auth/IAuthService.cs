/*
 * Login contract; a null result means the credentials were rejected.
 */
using TorroZo.DTOs.Auth;

namespace TorroZo.Services.Platform.Biz.Auth;

public interface IAuthService
{
    Task<LoginResponseDto?> LoginAsync(LoginRequestDto request);
}
