/*
 * Calls JobRunner's value conversion on an instance made by
 * FormatterServices.GetUninitializedObject, so no constructor runs and every field keeps its
 * default. That is GetCompiledValue, plus the non-public ResolveLookupIdViaClientAsync through
 * reflection. Each call gets a field read from the sample site by FieldsAsync and a raw text, and
 * the tests compare the result with the form the server accepts. A value that fits its field in no
 * way compiles to an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Core.Exporting;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.SharePoint.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The runner's value conversion against the stand-in's fields. JobRunner's constructor starts
    /// a WPF application, which Mono lacks; the conversion uses none of what it sets up.
    /// </summary>
    public class RunnerTests : IClassFixture<StandIn>
    {
        private static readonly Guid DocumentsId = new Guid("f609e0d7-a2f6-4a7b-a6b6-dcec3b4b8156");
        private static readonly Guid DepartmentsId = new Guid("7d21f623-caa2-4900-92f9-1e468df05d9d");
        /// <summary>
        /// Since no constructor ran, these tests pass only while the conversion reads none of the
        /// runner's own fields.
        /// </summary>
        private readonly JobRunner _runner = (JobRunner)FormatterServices.GetUninitializedObject(typeof(JobRunner));
        private readonly StandIn _standIn;

        public RunnerTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        private async Task<IList<SPFieldCache>> FieldsAsync(Guid listId)
        {
            SPOnlineClaimsContext context = await SPOnlineClaimsContext.CreateContextAsync(_standIn.SiteUrl, new NetworkCredential("alice", "secret", "CONTOSO"));
            return await (await context.Web.GetListByIdAsync(listId)).Fields;
        }

        private Task<string> CompileAsync(IList<SPFieldCache> fields, string internalName, string value)
        {
            return _runner.GetCompiledValue(fields.Single(f => f.InternalName == internalName), value);
        }

        [Fact]
        public async Task ValuesCompileToTheFormsTheServerTakes()
        {
            IList<SPFieldCache> documents = await FieldsAsync(DocumentsId);
            IList<SPFieldCache> departments = await FieldsAsync(DepartmentsId);

            // A Yes/No value may carry a leading blank and any letter case; text that is neither
            // yes nor no gives "".
            Assert.Equal("1", await CompileAsync(departments, "Active", " Yes"));
            Assert.Equal("0", await CompileAsync(departments, "Active", "FALSE"));
            Assert.Equal("", await CompileAsync(departments, "Active", "maybe"));
            // The thousands separator is removed and the trailing zero dropped: "1,234.50" becomes
            // 1234.5.
            Assert.Equal("1234.5", await CompileAsync(documents, "Amount", "1,234.50"));
            // A percentage is turned into a fraction: 25% becomes 0.25.
            Assert.Equal("0.25", await CompileAsync(documents, "Progress", "25%"));
            // A lookup value is replaced by the id of the matching item in the lookup list.
            Assert.Equal("3", await CompileAsync(documents, "Department", "Research and Development"));
            // A person is found by email address and written as "id;#claims login".
            Assert.Equal("9;#i:0#.f|membership|carol@contoso.example", await CompileAsync(documents, "Editor", "carol@contoso.example"));
            // A date becomes UTC midnight in ISO form.
            Assert.Equal("2024-03-01T00:00:00Z", await CompileAsync(documents, "DueDate", "2024-03-01"));
        }

        [Fact]
        public async Task ValuesThatDoNotFitTheirFieldCompileToNothing()
        {
            IList<SPFieldCache> documents = await FieldsAsync(DocumentsId);

            Assert.Equal("", await CompileAsync(documents, "Amount", "abc"));
            Assert.Equal("", await CompileAsync(documents, "DueDate", "not a date"));
            Assert.Equal("", await CompileAsync(documents, "Department", "No Such Department"));
            Assert.Equal("", await CompileAsync(documents, "Editor", "nobody@nowhere.example"));
        }

        [Fact]
        public async Task APre2013ServerResolvesALookupValueWithSpaces()
        {
            IList<SPFieldCache> documents = await FieldsAsync(DocumentsId);
            // GetMethod gives null if the method is renamed or its signature changes, and the
            // Invoke below would then throw. Invoke returns object, so the result is cast to
            // Task<int> before awaiting.
            MethodInfo resolve = typeof(JobRunner).GetMethod("ResolveLookupIdViaClientAsync", BindingFlags.Instance | BindingFlags.NonPublic);

            Assert.Equal(3, await (Task<int>)resolve.Invoke(_runner, new object[] { documents.Single(f => f.InternalName == "Department"), "Research and Development" }));
        }
    }
}
