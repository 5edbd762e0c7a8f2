using System.Net;

namespace WelroRex.App;

sealed partial class AccountRequestException
{
    /// <summary>The message is the server's error code; a response without one gets an empty code.</summary>
    internal AccountRequestException(HttpStatusCode status, string? error) : base(error ?? "")
    {
        this.status = status;
    }
}
