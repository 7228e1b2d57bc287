using CoreLib;
using Microsoft.Data.Sqlite;
using System.Linq;

namespace CoreLib
{
    class TemplateSet:ReferenceAttribute
    {

        /// <summary>
        /// The constant -1 fills a column slot so row layout matches readers expecting that
        /// position.
        /// </summary>
        protected override string RegisterCommand => "select TargetID,-1,IP,Host,Factors,Description,CreationTime from Targets";

        protected override void QuoteForm()
        {
        }
    }
}
