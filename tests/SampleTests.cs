/*
 * Checks three behaviours: Example.Add returns 5 for 2 and 3, index keeps the five strings it is
 * given and writes them into its rendered HTML, and a bridge call to "Subtract" throws
 * MissingMethodException. Each test builds its own objects, so the tests share no state.
 */
using System;
using System.IO;
using System.Web.UI;
using Xunit;

/// <summary>The two samples, each call forwarded through Bridge.ToDyalog to the interpreter's workspace.</summary>
public class SampleTests
{
	[Fact]
	public void ExampleAddsInTheWorkspace()
	{
		Assert.Equal(5, new APLServices.Example().Add(2, 3));
	}

	[Fact]
	public void IndexKeepsItsPropertiesAndRendersThem()
	{
		var control = new Tutorial.index { Directory = "docs", ExplanationFile = "why.htm", PageBack = "back.htm", PageFile = "page.htm", bgcolor = "#abcdef" };
		Assert.Equal(new[] { "docs", "why.htm", "back.htm", "page.htm", "#abcdef" }, new[] { control.Directory, control.ExplanationFile, control.PageBack, control.PageFile, control.bgcolor });
		StringWriter html = new StringWriter();
		// The HtmlTextWriter writes into the StringWriter, so html.ToString() then holds the
		// rendered markup.
		control.RenderControl(new HtmlTextWriter(html));
		// The colour must appear inside a background-color style, not just as bare text.
		Assert.Contains("background-color:#abcdef", html.ToString());
		// The other four values only need to appear somewhere in the output; where they appear is
		// not checked.
		foreach (string value in new[] { "docs", "why.htm", "back.htm", "page.htm" }) Assert.Contains(value, html.ToString());
	}

	[Fact]
	public void AFunctionOutsideTheWorkspaceThrows()
	{
		var bridge = new Bridge.ToDyalog(null, "APLServices.Example", 1, null, null, null);
		Assert.Throws<MissingMethodException>(() => bridge.Call("Subtract", null, 0, new object[] { 3, 2 }, null));
	}
}
