/*
 * Exception type that carries only a message string, passed straight to the base Exception.
 */
using System;

namespace SeldeRo.Models
{
    class CameraException : Exception
    {
        public CameraException(string err) : base(err)
        {

        }
    }
}
