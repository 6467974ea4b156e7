<%@ Page Language="C#" %>
<%@ Register TagPrefix="pb" Namespace="DrameTec.Postback4" Assembly="Postback" %>
<html>
<head><title>Postback example</title></head>
<body>
	<pb:Postback4 runat="server" ShowErrorsAtClient="false" ThrowExceptionsAtClient="true" />
	<p>
		<input id="a" value="84" /> / <input id="b" value="2" />
		<button type="button" onclick="divide()">Divide</button>
		<span id="quotient"></span>
	</p>
	<p>
		<input id="who" value="Ann" />
		<button type="button" onclick="hello()">Hello</button>
		<span id="greeting"></span>
	</p>
	<script type="text/javascript">
		function divide() {
			var out = document.getElementById("quotient");
			try {
				ob_post.AddParam("a", document.getElementById("a").value);
				ob_post.AddParam("b", document.getElementById("b").value);
				out.innerHTML = ob_post.post(null, "Divide");
			} catch (e) {
				out.innerHTML = e.name + ": " + e.message;
			}
		}
		function hello() {
			ob_post.AddParam("name", document.getElementById("who").value);
			ob_post.post(null, "Hello", function(r) { document.getElementById("greeting").innerHTML = r; });
		}
	</script>
</body>
</html>
