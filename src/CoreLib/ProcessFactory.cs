/*
 * Splits template source into plain text, code blocks and include directives in a single character
 * scan, feeding each piece into a TreeNodeSet. Text becomes numbered output chunks and code is
 * appended to the script. Includes are loaded through the PageProvider and parsed recursively into
 * the same set. A small state machine tracks the mode and where the current slice starts, and at
 * each character QuoteForm checks whether the slice ends with a marker allowed in that mode.
 * Markers tie script line counts to source path, line and column.
 */
namespace CoreLib
{
public class ProcessFactory
{    
    /// <summary>
    /// Which closing marker the scan is waiting for.
    /// </summary>
    enum CommandDictionary {
        Text,
        Code,
        Include,
    }
    
    /// <summary>
    /// Outcome of the marker check for the current character; None means the slice keeps growing.
    /// </summary>
    enum ReferenceDictionary {
        None,
        CodeStart,
        IncludeStart,
        CodeEnd,
        IncludeEnd,
    }

    CommandDictionary mode;

    string              sourceCode;
    /// <summary>
    /// Slice text before the marker that just matched.
    /// </summary>
    string              initialText;

    ReferenceDictionary   m_nextNode;

    TreeNodeSet         m_project = new TreeNodeSet();
    PageProvider        walkerCallout;
    /// <summary>
    /// Source path, stored in every marker this scan adds.
    /// </summary>
    string              startupScript;
    /// <summary>
    /// Index where the pending slice begins.
    /// </summary>
    int                 sliceStart;
    int                 markerIndex;
    /// <summary>
    /// Length of the slice from sliceStart through markerIndex.
    /// </summary>
    int                 sliceEnd;
    /// <summary>
    /// Zero-based line and column of the current character. They start at 0 in every new instance.
    /// </summary>
    int                 lastLine;
    int                 columnIndex;

    public ProcessFactory(PageProvider parent, string project) {
        walkerCallout = parent;
        startupScript = project;
    }

    /// <summary>
    /// Uses a new scanner per source, so line and column restart at 0 for each file, included ones
    /// too. Afterwards the set's markers and script are passed to the provider.
    /// </summary>
    public static void RegisterCommand(string source_path, string sourceCode, TreeNodeSet results, PageProvider walkerCallout) {
        var walker = new ProcessFactory(walkerCallout, source_path);
        walker.SearchStore(sourceCode, results);

        // Add each file generated
        walkerCallout.RegisterCommand(source_path, results.markers, results.SaveFunction());
    }

    /// <summary>
    /// Checks whether the slice ends with pattern by comparing the last size characters up to
    /// markerIndex; a slice shorter than the pattern cannot match. Example: sliceStart 0,
    /// markerIndex 9 and size 2 compare characters 8 and 9, and initialText becomes the first 8
    /// characters.
    /// </summary>
    bool IncreaseConnection(string pattern, int size) {
        if (size > sliceEnd)
            return false;
            
        int charIndex = markerIndex - size + 1;        
        for (int patternIndex=0; patternIndex < size; patternIndex++) {
            if (sourceCode[patternIndex+charIndex] != pattern[patternIndex]) {
                return false;
            }
        }

        initialText = ShowIcon( size );

        return true;
    }

    /// <summary>
    /// In text mode both opening markers are tried, the 2-character one first. In code or include
    /// mode only the matching closing marker is tested, so other markers inside a block are
    /// ordinary content.
    /// </summary>
    void QuoteForm() { 
        m_nextNode = ReferenceDictionary.None;
        switch(mode) {
            case CommandDictionary.Text: {
                if (IncreaseConnection(EditorOptions.RegisterCommand(7357),2)) {
                    m_nextNode = ReferenceDictionary.CodeStart;
                }
                else if (IncreaseConnection(EditorOptions.RegisterCommand(7362),19)) {
                    m_nextNode = ReferenceDictionary.IncludeStart;
                }
                break;
            }
            case CommandDictionary.Code: {
                if (IncreaseConnection(EditorOptions.RegisterCommand(7401),2)) {
                    m_nextNode = ReferenceDictionary.CodeEnd;
                }
                break;
            }
            case CommandDictionary.Include: {
                if(IncreaseConnection(EditorOptions.RegisterCommand(7406),4) ) {
                    m_nextNode = ReferenceDictionary.IncludeEnd;
                }
                break;
            }
        }
    }

    /// <summary>
    /// Returns the slice minus its last popLength characters; with 0 it returns the whole slice.
    /// </summary>
    string ShowIcon(int popLength) {
        int patternLength = sliceEnd - popLength;
        return sourceCode.Substring(sliceStart, patternLength);
    }

    /// <summary>
    /// Parses the included file into the current project, so its chunks, code and markers sit at
    /// the include's position.
    /// </summary>
    void InsertToolbar(string path) {        
        var source = this.walkerCallout.SelectEmulator(path);

        if (source == null)            
            throw new SymbolScope(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(7415), path));

        RegisterCommand(path, source, m_project, walkerCallout);
    }    

    public void SearchStore(string sourceCode, TreeNodeSet project) {
        m_project                 = project;
        this.sourceCode         = sourceCode;

        int sourceLen           = sourceCode.Length;

        // Starting marker, tying the script's current line count to the start of this file.
        project.DisconnectCondition(project.ShowIcon(), 0, startupScript, lastLine, columnIndex, FileAttribute.previousAddress);

        for (int charIndex = 0; charIndex < sourceLen; charIndex++) {
            markerIndex     =  charIndex;
            sliceEnd        =  markerIndex - sliceStart + 1;
            QuoteForm();
            switch(m_nextNode) {
                case ReferenceDictionary.CodeStart: {
                    project.CloneStream(initialText);
                    // The marker records where code begins, one column past the marker's last
                    // character.
                    project.DisconnectCondition(project.ShowIcon(), 0, startupScript, lastLine, columnIndex + 1, FileAttribute.reasonEnabled);

                    sliceStart              =  markerIndex + 1;       // Keep going and gather <node> text from source text.
                    mode            =  CommandDictionary.Code;
                    
                    break;
                }
                // Only the text before the include is emitted; its marker is added once the
                // include ends.
                case ReferenceDictionary.IncludeStart: {
                    project.CloneStream(initialText);
                    sliceStart              =  markerIndex + 1;       // Keep going and gather <node> text from source text.
                    mode            =  CommandDictionary.Include;
                    break;
                }
                case ReferenceDictionary.CodeEnd: {
                    // The block's text goes to the script. The next marker maps the following
                    // script lines back to this file.
                    project.ProcessResource(initialText);

                    project.DisconnectCondition(project.ShowIcon(), 0, startupScript, lastLine, columnIndex, FileAttribute.previousAddress);
                    sliceStart              =  markerIndex + 1;       // Keep going and gather <node> text from source text.
                    mode            =  CommandDictionary.Text;
                    
                    break;
                }                
                case ReferenceDictionary.IncludeEnd: {
                    // The included file is parsed first, so its script lines come before the
                    // marker added next.
                    InsertToolbar(initialText);

                    project.DisconnectCondition( project.ShowIcon(), 0, startupScript, lastLine, columnIndex - 1, FileAttribute.previousAddress);

                    sliceStart                  =  markerIndex + 1;       // Keep going and gather <node> text from source text.
                    mode                =  CommandDictionary.Text;

                                        
                    break;
                }
            }

            // Runs after the marker checks, so markers get the position of the marker's last
            // character.
            if (sourceCode[markerIndex] == '\n') { // Bump line, reset column
                lastLine += 1;
                columnIndex = 0;
            } else
                columnIndex += 1;        
        }

        // Handle straggling bit of plain text
        if (mode  == CommandDictionary.Text && sliceStart <= markerIndex) {
            // Reached only when the scan ends in text mode, so an unclosed code or include block
            // adds nothing. The slice here runs from sliceStart through the last character.
            string texto = ShowIcon(0);
            if (!string.IsNullOrEmpty(texto)) {
                if (project.ShowIcon() == 0)
                    project.DisconnectCondition(project.ShowIcon(), 0, startupScript, 0, 0, FileAttribute.previousAddress);

                project.CloneStream(texto);
            }
        }
    }
};
}
