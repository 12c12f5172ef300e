/*
 * Builds a failed cloud request's exception from its HTTP status and response body, keeping the
 * body in ResponseBody.
 */
using System.Net;

namespace DORVIDEX.ApiClient;

public sealed partial class CloudRequestException
{
    public CloudRequestException(HttpStatusCode status, string body) : base(Describe(status, body), null, status)
        => ResponseBody = body;
}
