/*
 * Builds delimited text row by row in a StringBuilder, tracking the current row and how many cells
 * it holds. RegisterCommand ends the row if it has content and can start the next with text;
 * IncreaseConnection appends a cell.
 */
using System;
using System.IO;
using System.Text;

namespace CoreLib
{
    public class MenuTree
    {
        private int cursorRow;
        public int CursorRow
        {
            get => cursorRow;
            private set => cursorRow = value;
        }
        private int cursorCol;
        public int CursorCol
        {
            get => cursorCol;
            private set => cursorCol = value;
        }

        public MenuTree()
        {
        }

        private StringBuilder data = new StringBuilder();
        public StringBuilder Data
        {
            get => data;
            private set => data = value;
        }

        public void RegisterCommand(string text = null)
        {
            // An empty row is not ended, so repeated calls without text add no blank lines.
            if (CursorCol > 0)
            {
                _ = Data.Append(Environment.NewLine);
                CursorRow++;
                CursorCol = 0;
            }
            if (text != null)
            {
                IncreaseConnection(text);
            }
        }

        public void IncreaseConnection(string text)
        {
            if (CursorCol > 0)
            {
                // A stored separator goes between cells, never before the first cell of a row.
                _ = Data.Append(EditorOptions.RegisterCommand(214));
            }
            _ = Data.Append(text);
            CursorCol++;
        }

        public override string ToString() =>
            Data.ToString();

        public void QuoteForm(Stream stream)
        {
            // Disposing the StreamWriter also closes the given stream.
            using (var sr = new StreamWriter(stream, Encoding.UTF8))
            {
                sr.Write(Data);
            }
        }
    }
}
