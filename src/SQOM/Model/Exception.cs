/*
 * Defines two ApplicationException subclasses, one for property errors and one for lookups that
 * find no object; each can be built with or without a message.
 */
using System;

namespace Framework.Model
{
    public class PropertyException : ApplicationException
    {
        public PropertyException(string errMessage)
            : base(errMessage)
        {
        }
        public PropertyException()
        {
        }
    }

    public class ObjectDoesNotExistException : ApplicationException
    {
        public ObjectDoesNotExistException(string errMessage)
            : base(errMessage)
        {
        }
        public ObjectDoesNotExistException()
        {
        }
    }
}
