/*
 * Walks an exception's InnerException chain, outermost first, so the client's catch blocks can
 * join every message.
 */
using System;
using System.Collections.Generic;

namespace ACEOidcClient
{
    public static class ExceptionHelper
    {
        public static IEnumerable<Exception> GetAllInnerExceptions(this Exception ex)
        {
            // Because this is an iterator, the check runs on the first MoveNext, not at the call.
            if (ex == null) throw new ArgumentNullException(nameof(ex));

            var innerException = ex;
            do
            {
                yield return innerException;
                innerException = innerException.InnerException;
            }
            while (innerException != null);
        }
    }
}
