/*
 * Exception for JSON parse failures, storing code, line and position in Data.
 */
namespace BraveRia.Json;

public class JsonParseException: System.Exception
{
	public JsonParseException (int code, int line, int position, string message)
		: base(message)
	{
		Data.Add("Code", code);
		Data.Add("Line", line);
		Data.Add("Position", position);
	}
}
