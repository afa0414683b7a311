/*
 * Wraps a failed Squarespace call together with its optional response. The Is* properties classify
 * the failure by the response's status code, and StatusCode reads 0 when no response is attached.
 */
namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace
{
    public class SquarespaceApiException : Exception
    {
        public SquarespaceApiException(string message, SquarespaceResponse response = null, Exception innerException = null)
            : base(message, innerException)
        {
            Response = response;
        }

        public SquarespaceResponse Response { get; }

        public int StatusCode => Response?.StatusCode ?? 0;

        public string ErrorType => Response?.ErrorType;

        public bool IsAuthenticationError => StatusCode == 401;

        public bool IsPermissionDenied => StatusCode == 403;

        public bool IsNotFound => StatusCode == 404;

        public bool IsBadRequest => StatusCode == 400;

        public bool IsRateLimited => StatusCode == 429;

        /// <summary>
        /// A response is required here: a timeout, a 5xx, or status 0 counts as a server error, but
        /// an exception with no response does not.
        /// </summary>
        public bool IsServerError => (Response != null) && (StatusCode >= 500 || Response.IsTimeout || (StatusCode == 0));
    }
}
