/*
 * Reads a Steam KeyValues text file into a tree of nodes, each holding either a string value or
 * named children looked up case-insensitively. ReadAsync caps the file at 1 MiB, requires valid
 * UTF-8, and turns IO, access, encoding and syntax errors into null. The nested Parser pulls
 * tokens one at a time and builds objects recursively, with limits on nesting depth, token count
 * and token length.
 */
using System.Text;

namespace EVVETEC.Installation.StoreLocators;

internal sealed class SteamKeyValues
{
    public string? Value { get; private init; }
    public Dictionary<string,SteamKeyValues> Children { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Missing keys give null, so callers can chain lookups with ?. without exceptions.
    /// </summary>
    public SteamKeyValues? this[string key] => Children.GetValueOrDefault(key);

    public static async Task<SteamKeyValues?> ReadAsync(string path,CancellationToken cancellationToken)
    {
        try
        {
            await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete,4096,useAsync:true);
            if(stream.Length>1_048_576) return null;
            // The buffer is one byte larger than the cap, so a file that grows after the length
            // check shows up as count over 1,048,576 and is refused.
            var bytes=new byte[1_048_577];
            var count=0;
            while(count<bytes.Length)
            {
                var read=await stream.ReadAsync(bytes.AsMemory(count),cancellationToken).ConfigureAwait(false);
                if(read==0) break;
                count+=read;
            }
            if(count>1_048_576) return null;
            // Invalid UTF-8 throws a DecoderFallbackException, which is an ArgumentException and
            // so ends up as null below.
            var text=new UTF8Encoding(false,throwOnInvalidBytes:true).GetString(bytes,0,count);
            return new Parser(text,cancellationToken).Parse();
        }
        catch(Exception exception) when(exception is System.IO.IOException or UnauthorizedAccessException or ArgumentException or FormatException)
        {
            return null;
        }
    }

    private sealed class Parser
    {
        private readonly string _text;
        private readonly CancellationToken _cancellationToken;
        private int _position;
        private int _tokens;
        public Parser(string text,CancellationToken ct) {_text=text;_cancellationToken=ct;}
        public SteamKeyValues Parse()=>Object(0,false);
        private SteamKeyValues Object(int depth,bool nested)
        {
            // The top level is depth 0, so at most 16 nested braces are allowed.
            if(depth>16) throw new FormatException();
            var result=new SteamKeyValues();
            while(true)
            {
                var key=Token();
                // End of text is accepted only at top level; an unclosed brace, or a stray closing
                // brace at top level, fails.
                if(key is null) { if(nested) throw new FormatException(); return result; }
                if(key=="}") { if(!nested) throw new FormatException(); return result; }
                // Keys cannot be braces, empty, or start with '#'.
                if(key is "{" or "" || key.StartsWith('#')) throw new FormatException();
                var token=Token()??throw new FormatException();
                // A key followed directly by a closing brace has no value and fails.
                var child=token=="{" ? Object(depth+1,true) : token=="}" ? throw new FormatException() : new SteamKeyValues {Value=token};
                // Duplicate keys within one object, compared ignoring case, are refused.
                if(!result.Children.TryAdd(key,child)) throw new FormatException();
            }
        }
        private string? Token()
        {
            _cancellationToken.ThrowIfCancellationRequested();
            // Every call counts toward the limit, including the final one that returns null.
            if(++_tokens>100_000) throw new FormatException();
            while(_position<_text.Length)
            {
                // Skips whitespace, byte order marks, and // comments up to the end of the line.
                if(char.IsWhiteSpace(_text[_position])||_text[_position] is '\uFEFF') { _position++; continue; }
                if(_text[_position]=='/' && _position+1<_text.Length && _text[_position+1]=='/') { while(_position<_text.Length&&_text[_position]!='\n') _position++; continue; }
                break;
            }
            if(_position==_text.Length) return null;
            var c=_text[_position++];
            if(c is '{' or '}') return c.ToString();
            var quoted=c=='"';
            var sb=new StringBuilder();
            if(!quoted) sb.Append(c);
            while(_position<_text.Length)
            {
                var ch=_text[_position++];
                if(quoted && ch=='"') return sb.ToString();
                // An unquoted token ends at whitespace or a brace, and the position steps back so
                // the brace is read as the next token.
                if(!quoted && (char.IsWhiteSpace(ch) || ch is '{' or '}')) { _position--; return sb.ToString(); }
                if(quoted && ch=='\\' && _position<_text.Length)
                {
                    var escaped=_text[_position++];
                    // Unknown escapes keep their backslash, so \x becomes the two characters \x,
                    // while \n becomes a newline. A backslash as the last character is appended
                    // and then fails as an unterminated quote.
                    if(escaped is not ('"' or '\\' or 'n' or 'r' or 't')) sb.Append('\\');
                    ch=escaped switch { 'n'=>'\n','r'=>'\r','t'=>'\t',_=>escaped };
                }
                // NUL characters are refused, and tokens are capped at 4096 characters.
                if(ch==0) throw new FormatException();
                if(sb.Length>=4096) throw new FormatException();
                sb.Append(ch);
            }
            // An unquoted token may end at the end of text, but a quoted one must be closed.
            if(quoted) throw new FormatException();
            return sb.ToString();
        }
    }
}
