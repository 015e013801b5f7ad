// Stand-in for the outside JsonPath library (a JSON node tree and its serializer), which no
// package registry serves. It holds only the members that MixPanelClient.cs calls and writes
// compact, valid JSON; DateTime values are written as ISO 8601 strings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;

namespace JsonPath
{
  public class Node
  {
    public enum Type
    {
      List,
      Dictionary,
      String,
      Number,
      Bool
    }

    private readonly Type _type;
    private readonly object _value;

    /// <summary>
    /// A List or Dictionary node starts empty when value is null.
    /// </summary>
    public Node(Type type, object value)
    {
      _type = type;
      if(type == Type.List) _value = value ?? new System.Collections.Generic.List<Node>();
      else if(type == Type.Dictionary) _value = value ?? new Dictionary<string, Node>();
      else _value = value;
    }

    public System.Collections.Generic.List<Node> List { get { return (System.Collections.Generic.List<Node>) _value; } }
    public System.Collections.Generic.List<Node> AsList { get { return List; } }
    public Dictionary<string, Node> AsDictionary { get { return (Dictionary<string, Node>) _value; } }

    public int Count
    {
      get
      {
        if(_type == Type.List) return List.Count;
        if(_type == Type.Dictionary) return AsDictionary.Count;
        return 0;
      }
    }

    public static implicit operator Node(int value) { return new Node(Type.Number, value); }
    public static implicit operator Node(long value) { return new Node(Type.Number, value); }
    public static implicit operator Node(float value) { return new Node(Type.Number, value); }
    public static implicit operator Node(double value) { return new Node(Type.Number, value); }
    public static implicit operator Node(bool value) { return new Node(Type.Bool, value); }
    public static implicit operator Node(string value) { return new Node(Type.String, value); }
    public static implicit operator Node(DateTime value)
    {
      return new Node(Type.String, value.ToString("o", CultureInfo.InvariantCulture));
    }

    public string ToJson()
    {
      return ToJson(new Serializer.Options(true, false));
    }

    public string ToJson(Serializer.Options options)
    {
      var json = new StringBuilder();
      Write(json, options);
      return json.ToString();
    }

    private void Write(StringBuilder json, Serializer.Options options)
    {
      var comma = options.Compact ? "," : ", ";
      var colon = options.Compact ? ":" : ": ";
      if(_value == null)
      {
        json.Append("null");
        return;
      }
      switch(_type)
      {
      case Type.List:
        json.Append('[');
        for(var i = 0; i < List.Count; i++)
        {
          if(i > 0) json.Append(comma);
          List[i].Write(json, options);
        }
        json.Append(']');
        break;
      case Type.Dictionary:
        json.Append('{');
        var first = true;
        foreach(var kv in AsDictionary)
        {
          if(!first) json.Append(comma);
          first = false;
          json.Append(Serializer.Quote(kv.Key, options)).Append(colon);
          kv.Value.Write(json, options);
        }
        json.Append('}');
        break;
      case Type.String:
        json.Append(Serializer.Quote((string) _value, options));
        break;
      case Type.Bool:
        json.Append((bool) _value ? "true" : "false");
        break;
      default:
        var number = (IFormattable) _value;
        json.Append(number.ToString(_value is float || _value is double ? "R" : null, CultureInfo.InvariantCulture));
        break;
      }
    }
  }

  public class Serializer
  {
    public class Options
    {
      /// <summary>
      /// compact leaves out the spaces after commas and colons; escapeNonAscii writes every
      /// character above 127 as \uXXXX.
      /// </summary>
      public Options(bool compact, bool escapeNonAscii)
      {
        Compact = compact;
        EscapeNonAscii = escapeNonAscii;
      }

      public bool Compact { get; }
      public bool EscapeNonAscii { get; }
      /// <summary>
      /// When true, strings are escaped by Newtonsoft.Json's JsonConvert.ToString.
      /// </summary>
      public bool UseJsonNETStringSerializer { get; set; }
    }

    internal static string Quote(string text, Options options)
    {
      if(options.UseJsonNETStringSerializer)
        return JsonConvert.ToString(text, '"', options.EscapeNonAscii ? StringEscapeHandling.EscapeNonAscii : StringEscapeHandling.Default);
      var quoted = new StringBuilder("\"");
      foreach(var c in text)
      {
        switch(c)
        {
        case '"': quoted.Append("\\\""); break;
        case '\\': quoted.Append("\\\\"); break;
        case '\n': quoted.Append("\\n"); break;
        case '\r': quoted.Append("\\r"); break;
        case '\t': quoted.Append("\\t"); break;
        default:
          if(c < ' ' || (options.EscapeNonAscii && c > 127)) quoted.AppendFormat("\\u{0:x4}", (int) c);
          else quoted.Append(c);
          break;
        }
      }
      return quoted.Append('"').ToString();
    }
  }
}
