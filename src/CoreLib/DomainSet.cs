/*
 * Exception that wraps an inner exception with a looked-up message and stores the three given
 * strings in its Data dictionary under three looked-up keys.
 */
using System;

namespace CoreLib
{
    public class DomainSet : Exception
    {
        public DomainSet(Exception inner, string firstValue, string secondValue, string thirdValue)
            : 
            base(EditorOptions.RegisterCommand(78552), inner)
        {
            base.Data[EditorOptions.RegisterCommand(78597)] = firstValue;
            base.Data[EditorOptions.RegisterCommand(78622)] = secondValue;
            base.Data[EditorOptions.RegisterCommand(78647)] = thirdValue;
        }
    }
}
