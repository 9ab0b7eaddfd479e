using System;

namespace Rennevex.Common.Bean.Request
{
    // Common base for request and reply beans; the fields live in the subclasses.
    [Serializable]
    public class ApiRequestBean
    {
        public ApiRequestBean()
        {
        }
    }
}
