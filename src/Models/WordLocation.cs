/*
 * Holds a word's bounding box as left, top, width and height read from JSON keys. IsEmpty is true
 * only when all four are exactly zero; OcrWord reads that as a missing location and marks the word
 * Miss.
 */
using System.Text.Json.Serialization;

namespace Peltebex.ProofMate.Models;

public class WordLocation
{
    private double _left;
    [JsonPropertyName("left")]
    public double Left
    {
        get { return _left;}
        set { _left = value ; }
    }
    
    private double _top;
    
    [JsonPropertyName("top")]
    public double Top
    {
        get { return _top; }
        set { _top = value; }
    }
    
    private double _width;
    
    [JsonPropertyName("width")]
    public double Width
    {
        get { return _width; }
        set { _width = value; }
    }
    
    private double _height;
    [JsonPropertyName("height")]
    public double Height
    {
        get { return _height; }
        set { _height = value; }
    }
    
    [JsonIgnore]
    public bool IsEmpty
    {
        // Exact equality is used here, so any non-zero coordinate, however tiny, makes the box
        // non-empty.
        get { return Left == 0 && Top == 0 && Width ==0 && Height ==0;}
    }
}
