namespace LanlaZa.Communicate.Http
{
	/// <summary>
	/// What an IHttpRequestExecutor call answers: the body of a success answer.
	/// </summary>
	public class HttpResponse<T>
	{
		public T Content { get; set; }
	}
}
