/*
 * Builds a plain-text report of an exception and every exception in its InnerException chain,
 * outermost first. Format walks the chain and appends one block per exception from
 * FormatException: type name, message, a blank line, the full ToString output, then a separator
 * line.
 */
using System.Text;

namespace SeldeRo.Windows
{
    public static class ExceptionTextFormatter
    {
        /// <summary>
        /// A null argument skips the loop and yields an empty string.
        /// </summary>
        public static string Format( System.Exception exception )
        {
            StringBuilder errorDetails = new StringBuilder();
            System.Exception eachException = exception;

            while ( eachException != null ) // if there are any inner exceptions, keep printing details about them
            {
                errorDetails.Append( FormatException( eachException ) );
                eachException = eachException.InnerException;
            }

            return errorDetails.ToString();
        }

        private static string FormatException( System.Exception exception )
        {
            StringBuilder errorDetails = new StringBuilder();
            if ( exception != null )
            {
                errorDetails.AppendLine( exception.GetType().ToString() );
                errorDetails.AppendLine( exception.Message );
                errorDetails.AppendLine();
                errorDetails.AppendLine( exception.ToString() );
                // A line of 100 asterisks separates consecutive exception blocks.
                errorDetails.AppendLine( new string( '*', 100 ) );
                errorDetails.AppendLine();
            }

            return errorDetails.ToString();
        }
    }
}
