using System;
using System.Collections.Generic;

namespace BrivaLio.Helper
{
    public static class Extensions
    {
        public static string GetAllMessages(this Exception exp)
        {
            if (exp == null) { return "exception is null"; }

            List<string> errors = new List<string>();

            var exception = exp;

            do
            {
                var message = string.IsNullOrEmpty(exception.Message) ? string.Empty : exception.Message;
                if (!string.IsNullOrEmpty(message))
                {
                    errors.Add(message);
                }

                exception = exception.InnerException;
            }
            while (exception != null);

            return string.Join("->", errors);
        }
    }
}
