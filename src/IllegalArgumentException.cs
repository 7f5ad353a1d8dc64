/*
 * Message-only exception the dialog methods throw for missing required arguments.
 */
using System;

namespace GalviNia
{
    class IllegalArgumentException : Exception
    {
        public IllegalArgumentException(string msg) : base(msg)
        {

        }
    }
}
