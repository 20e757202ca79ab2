/*
 * Shapes the integration calls exchange: WebApiResponse wraps each call's success flag, status,
 * message and result, HeaderData holds an extra value the tests expect as a header, and the
 * remaining classes describe error bodies.
 */
using System.Collections.Generic;
using System.Net;

namespace DALTATO.Integration.Dto
{
    public class WebApiResponse<T>
    {
        public bool IsSucceded { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string Message { get; set; }
        public T Response { get; set; }
        /// <summary>
        /// Field name to its message text; the tests expect one entry per invalid field.
        /// </summary>
        public Dictionary<string, string> ErrorData { get; set; }
    }

    public class HeaderData
    {
        public int RequestTypeCode { get; set; }
    }

    /// <summary>A validation answer: each field with its messages.</summary>
    public class FluentValidationResult
    {
        public Dictionary<string, string[]> Errors { get; set; }
    }

    public class ObjectResultResponse
    {
        public string Title { get; set; }
    }
}

namespace DALTATO.Exceptions
{
    /// <summary>The body of a service's CustomException answer.</summary>
    public class ErrorResponse
    {
        public int Status { get; set; }
        public string Title { get; set; }
    }
}
