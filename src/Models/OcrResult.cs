/*
 * Holds a top-level OCR response read from JSON. It has a numeric code, a message and an
 * OcrDocument payload, each bound to its lowercase key by JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace Peltebex.ProofMate.Models;

public class OcrResult
{
    private int _code;
    [JsonPropertyName("code")]
    public int Code
    {
        get{ return _code; }
        set{ _code = value; }
    }

    private OcrDocument? _data;
    [JsonPropertyName("data")]
    public OcrDocument Data
    {
        get{ return _data; }
        set{ _data = value; }
    }
    
    private string _msg;
    [JsonPropertyName("msg")]
    public string Msg
    {
        get { return _msg;}
        set { _msg = value; }
    }
}
