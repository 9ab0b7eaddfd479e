namespace Rennevex.Common.Bean
{
    /// <summary>
    /// Server reply envelope: a code, a message and the payload.
    /// </summary>
    public class ApiResult<T>
    {
        public int code;
        public string msg;
        public T data;

        public ApiResult()
        {
        }

        public ApiResult(int code, string msg)
        {
            this.code = code;
            this.msg = msg;
        }
    }
}
