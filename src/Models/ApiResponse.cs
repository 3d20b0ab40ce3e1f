/*
 * Wraps a deserialized response body with its headers and status, deferring success and break
 * checks to the body when it implements ITibetanTongApiResponse.
 */
using System;
using System.Text.Json.Serialization;
using System.Net;
using System.Net.Http.Headers;

namespace Peltebex.ProofMate.Models;

public class ApiResponse<T>
{
    public T? Data { get; set; }
    public HttpResponseHeaders? Headers { get; set; }
    public HttpContentHeaders? ContentHeaders { get; set; }
    public HttpStatusCode StatusCode { get; set; }
    private String _message = String.Empty;

    public bool IsSuccess()
    {
        // Both checks copy the body's message into _message, so Error shows the message from
        // whichever check ran last.
        if (Data is ITibetanTongApiResponse { } response)
        {
            _message = response.Msg ?? string.Empty; 
            return response.IsSuccess();
        }

        return Data is not null;
    }

    public bool IsBreak()
    {
        if (Data is ITibetanTongApiResponse { } response)
        {
            _message = response.Msg ?? string.Empty; 
            return response.IsInsufficient();            
        }
        
        return false;
    }

    public String? Error
    {
        get
        {
            // A message that is blank or was never set falls back to a translated undefined-error
            // text.
            if (String.IsNullOrWhiteSpace(_message))
                return Tr._("Request.Error.Undefined");
            return _message;
        }
    }
}
