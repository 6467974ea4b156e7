<%@ Page Language="C#" Inherits="DrameTec.Postback4.OboutPage" %>
<script runat="server">
	public int Divide(int a, int b)
	{
		return a / b;
	}

	public string Hello(string name)
	{
		ExecAtClient("document.title = 'Hello, " + name.Replace("\\", "\\\\").Replace("'", "\\'") + "';");
		return "Hello, " + name + "!";
	}

	public string Pad(string text, int width)
	{
		return text.PadLeft(width);
	}
</script>
