namespace PelraRio.APIModels.Response.General;

/// <summary>
/// One value returned wrapped in an object.
/// </summary>
public class Response3<T>
{
  public Response3() { }

  public Response3(T result) => Result = result;

  public T Result { get; set; }
}
