/*
 * Exception that carries an integer error code next to its message; the parameterless constructor
 * leaves ErrorCode at zero.
 */
using System;
using System.Windows.Forms;

namespace DesktopDemo.Server.Exceptions
{
    public class MirrorDriverNotFoundException : Exception 
    {
        
        public int  ErrorCode;
        public MirrorDriverNotFoundException():base()
        { 
        }


        public MirrorDriverNotFoundException(string message,int errorcode) : base(message)
        {
            this.ErrorCode = errorcode;
        }

    }
}
