/*
 * These tests drive the PowerPoint add-in's ribbon. The shared fixture simulates clicks and reads
 * item state. `BoxRibbon` is checked directly against the `POWERPOINT_VERSION` environment
 * variable. Both embedded ribbon XML files are loaded and each callback attribute is matched by
 * name and signature against `BoxRibbon`'s public methods. The expected signatures are written in
 * the same string format that `Describe` produces from reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Box.Backstage.Ribbon;
using Xunit;

namespace Box.PowerPoint.AddIn.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, which matters because they change the
    /// shared fixture's sign-in state and a process-wide environment variable.
    /// </summary>
    [Collection("AddIn")]
    public class StartTests
    {
        private readonly AddInFixture _fixture;

        public StartTests(AddInFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void SignedOutRibbonOffersSignInLearnMoreAndSignUpFromTheResources()
        {
            // Signing out first makes the assertions see the signed-out ribbon whatever state
            // earlier tests left behind.
            if (_fixture.SignedIn)
            {
                _fixture.Click("SignOut");
            }

            // The label is compared with the resource string rather than a literal, so localized
            // text stays in step.
            Assert.Equal(AddInFixture.Strings.GetString("RibbonSignIn"), _fixture.Item("SignIn").Label);
            Assert.True(_fixture.Item("SignIn").Shown);
            Assert.True(_fixture.Item("LearnMore").Shown);
            Assert.True(_fixture.Item("SignUp").Shown);
            Assert.False(_fixture.Item("OpenFromBox").Shown);
            Assert.False(string.IsNullOrEmpty(_fixture.Item("SignIn").Screentip));
        }

        [Fact]
        public void RibbonXmlFollowsTheOfficeVersion()
        {
            var ribbon = new BoxRibbon();
            try
            {
                // Version 14.0 yields XML containing the backstage open tab, while 15.0 yields XML
                // without it.
                Environment.SetEnvironmentVariable("POWERPOINT_VERSION", "14.0");
                Assert.Contains("BoxOpenBackstageTab", ribbon.GetCustomUI(null));
                Environment.SetEnvironmentVariable("POWERPOINT_VERSION", "15.0");
                Assert.DoesNotContain("BoxOpenBackstageTab", ribbon.GetCustomUI(null));
                // A version outside the handled ones, such as 12.0, must throw rather than fall
                // back to either layout.
                Environment.SetEnvironmentVariable("POWERPOINT_VERSION", "12.0");
                Assert.Throws<NotImplementedException>(() => ribbon.GetCustomUI(null));
            }
            finally
            {
                // Clearing the variable in finally keeps a failed assertion from leaking the
                // version into later tests.
                Environment.SetEnvironmentVariable("POWERPOINT_VERSION", null);
            }
        }

        /// <summary>Every callback named in both ribbon files exists with the signature its attribute needs, and every public callback is bound.</summary>
        [Theory]
        [InlineData("BoxRibbon.xml")]
        [InlineData("BoxRibbon2010.xml")]
        public void RibbonXmlBindsEveryCallbackWithItsSignature(string file)
        {
            XDocument xml;
            using (var stream = typeof(ThisAddIn).Assembly.GetManifestResourceStream("Box.PowerPoint.AddIn.Ribbon." + file))
            {
                xml = XDocument.Load(stream);
            }
            var methods = typeof(BoxRibbon).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            // Every attribute whose name starts with on or get is kept with its element name; for
            // example, a checkBox onAction attribute becomes the pair checkBox and onAction.
            var bound = xml.Descendants().SelectMany(e => e.Attributes()
                    .Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get"))
                    .Select(a => new { Element = e.Name.LocalName, Attribute = a.Name.LocalName, Callback = a.Value }))
                .ToList();

            foreach (var use in bound)
            {
                // `SingleOrDefault` throws if two public methods share the callback name, so
                // overloads also fail the test.
                var method = methods.SingleOrDefault(m => m.Name == use.Callback);
                Assert.True(method != null, use.Callback + " is not a public method of BoxRibbon");
                Assert.Equal(Signature(use.Element, use.Attribute), Describe(method));
            }
            // Property accessors and the two non-callback entry points are excluded; any other
            // public method no XML file references counts as unbound.
            var unbound = methods.Where(m => !m.IsSpecialName && m.Name != "Initialize" && m.Name != "GetCustomUI")
                .Select(m => m.Name).Except(bound.Select(b => b.Callback));
            Assert.Empty(unbound);
        }

        private static string Signature(string element, string attribute)
        {
            switch (attribute)
            {
                case "onLoad": return "Void(IRibbonUI)";
                case "onShow": case "onHide": return "Void(Object)";
                case "getItemLabel": case "getItemID": case "getItemScreentip": return "String(IRibbonControl,Int32)";
                case "getItemCount": case "getSelectedItemIndex": return "Int32(IRibbonControl)";
                case "getVisible": case "getEnabled": case "getPressed": return "Boolean(IRibbonControl)";
                case "getImage": return "Bitmap(IRibbonControl)";
                case "onAction":
                    if (element == "command") return "Void(IRibbonControl,Boolean&)";
                    if (element == "checkBox" || element == "toggleButton") return "Void(IRibbonControl,Boolean)";
                    if (element == "dropDown") return "Void(IRibbonControl,String,Int32)";
                    return "Void(IRibbonControl)";
                // The default covers the remaining get callbacks, which are all expected to return
                // String.
                default: return "String(IRibbonControl)";
            }
        }

        private static string Describe(MethodInfo method)
        {
            // Short type names are used, so a `ref bool` parameter appears as `Boolean&`, matching
            // the command `onAction` signature.
            return method.ReturnType.Name + "(" + string.Join(",", method.GetParameters().Select(p => p.ParameterType.Name)) + ")";
        }
    }
}
