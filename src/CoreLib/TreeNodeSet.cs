/*
 * Holds what parsing one template produces and what running its script writes back: indexed text
 * chunks, the generated script, source markers and the output text. Parsing calls CloneStream for
 * text, ProcessResource for code and DisconnectCondition for markers. At run time the script calls
 * IncreaseConnection with chunk indexes and QuoteForm with computed text, and each write raises
 * RegisterCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CoreLib
{
public class OutlineResolver : EventArgs
{
    public string text;
}

public class TreeNodeSet
{
    /// <summary>
    /// Text written while the script runs.
    /// </summary>
    private StringBuilder output        = new StringBuilder();
    /// <summary>
    /// Script generated during parsing.
    /// </summary>
    private StringBuilder script       = new StringBuilder();

    /// <summary>
    /// Text chunks; the script refers to them by list index.
    /// </summary>
    private List<string>            strings        = new List<string>();

    public List<TemplateDesigner>   markers        = new List<TemplateDesigner>();
    public bool                     enabled       = true;

    public event EventHandler<OutlineResolver> RegisterCommand;

    /// <summary>
    /// Creation counter for markers, used as a sort tiebreak.
    /// </summary>
    private int order;
    
    /// <summary>
    /// An index outside strings throws.
    /// </summary>
    public void IncreaseConnection(int index) 
    {
        output.Append( strings[index] );

        RegisterCommand?.Invoke(this, new OutlineResolver() { text = strings[index] });
    }

    public void QuoteForm(string msg) 
    {
        output.Append( msg );

        RegisterCommand?.Invoke(this, new OutlineResolver() { text = msg });
    }

    /// <summary>
    /// Counts script lines as the newlines plus one for an unterminated last line. So "" gives 0,
    /// "a\n" gives 1 and "a\nb" gives 2; parsing stores this count in each new marker.
    /// </summary>
    public int ShowIcon() 
    { 
        var lines = script.ToString().Count(c => c == '\n');
        return lines + ( script.Length > 0 && script[script.Length-1] != '\n' ? 1 : 0 );
    }

    /// <summary>
    /// Returns the given 1-based line after a fixed substitution. It returns "" unless 0 &lt; line
    /// &lt; the number of pieces, where pieces come from splitting on each character of
    /// Environment.NewLine.
    /// </summary>
    public string InsertToolbar(int line) 
    { 
        var lines = script.ToString().Replace(EditorOptions.RegisterCommand(165), EditorOptions.RegisterCommand(170)).Split(Environment.NewLine.ToCharArray());
        if(line < lines.Length && line > 0){
            return lines[line-1];
        }
        return "";
    }

    public string SearchStore() 
    { 
        return output.ToString(); 
    }

    public string SaveFunction() 
    { 
        return script.ToString(); 
    }

    /// <summary>
    /// The parameters land in other fields: sliceStart and sliceEnd hold the source line and
    /// column, and sliceExpression holds the source path. Each marker also takes the next order
    /// value.
    /// </summary>
    public void DisconnectCondition(int line, int index, string sliceExpression, int sliceStart, int sliceEnd, FileAttribute prefix) 
    {
        markers.Add( new TemplateDesigner {
            reasonEnabled        = line,
            previousAddress       = index,
            dataMap  = sliceStart,
            categoryEnabled        = sliceEnd,
            sq       = prefix,
            sr   = sliceExpression,
            lockCache        = order++
        });
    }

    /// <summary>
    /// Stores the chunk and adds one script line that refers to it by index, so the third stored
    /// chunk gets index 2.
    /// </summary>
    public void CloneStream(string msg) 
    {
        // Only empty text is dropped; whitespace between code blocks is output like any text.
        if (!string.IsNullOrEmpty(msg))
        {
            strings.Add(msg);
            var index = strings.Count - 1;
            script.AppendLine(ProcessType.RegisterCommand(EditorOptions.RegisterCommand(6196), index, EditorOptions.RegisterCommand(3678)));
        }
    }
    
    public void ProcessResource(string msg) 
    {
        if (!string.IsNullOrEmpty(msg))
        { 
            // Single equals sign at beginning of line takes the rest of the line, unlimited scope, and single-quotes it.
            if (msg[0] == '=') 
            { 
                msg = msg.Substring(1).Trim(); 
                msg = GroupManager.RegisterCommand(EditorOptions.RegisterCommand(6219), msg, EditorOptions.RegisterCommand(6232));
            }
            
            // Each code block ends with a newline, so whatever follows starts on its own script
            // line.
            script.Append(msg);
            script.Append(Environment.NewLine);
        }
    }

    /// <summary>
    /// Sorts by line field, then index field. Equal pairs keep creation order when both order
    /// values are non-negative.
    /// </summary>
    public class DiskService : IComparer<TemplateDesigner> 
    {
        public int Compare(TemplateDesigner x, TemplateDesigner y)
        {
            if (x.reasonEnabled == y.reasonEnabled) 
            {
                if (x.previousAddress == y.previousAddress && y.lockCache >= 0 && x.lockCache >= 0) {
                    return x.lockCache.CompareTo(y.lockCache);
                }
                return x.previousAddress.CompareTo(y.previousAddress);
            }
            return x.reasonEnabled.CompareTo(y.reasonEnabled);
        }
    }
};
}
