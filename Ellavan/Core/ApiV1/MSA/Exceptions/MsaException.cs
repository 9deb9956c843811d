/*
 * Base exception for MSA failures; it carries an optional Code string that responses copy into
 * their error entries.
 */
using Ellavan.Core.ApiV1.MSA.Entities.Exceptions;
using System;
using System.Security;

namespace Ellavan.Core.ApiV1.MSA.Exceptions
{
    public class MsaException : Exception
    {
        public string Code;
        public MsaException(string message, string code = null) : base(message)
        {
            this.Code = code;
        }
    }
}
