/*
 * Lists the applications that the current web user may modify deployment settings for, optionally
 * restricted to a set of application group names. It also renders a chosen value as an icon plus a
 * link to that application's overview page. Both enumeration and rendering read the application
 * cache rather than querying the database. A null or empty group filter means all groups, in both
 * the list and the description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.VariableTemplates
{
	[DisplayName("Applications")]
	[Description("Applications configured in BuildMaster, optionally filtered by group")]
	[PersistFrom("Privobex.BuildMaster.Extensibility.ListeVariableSources.ApplicationPrivobexListVariableSource,BuildMasterExtensions")]
	[PersistFrom("Privobex.BuildMaster.Extensibility.ListVariableSources.ApplicationListVariableSource,BuildMasterExtensions")]
	[Category("Applications")]
	public sealed class ApplicationListVariableType : BuildMasterDynamicListVariableType
	{
		[Persistent]
		[DisplayName("Application group filter")]
		[PlaceholderText("All application groups")]
		public string[] ApplicationGroupFilter { get; set; }

		public override ISimpleControl CreateRenderer(RuntimeValue value, VariableTemplateContext context)
		{
			// The lookup uses the stored string; a value with no matching cached application
			// renders as an error block showing the raw value instead of a link.
			var application = ApplicationCache.GetApplication(value.AsString());
			if (application == null)
			{
				return new InfoBlock(value.AsString()) { Title = "Application not found", BlockType = InfoBlockType.Error };
			}

			var link = new A($"/applications/{application.Application_Id}/overview", application.Application_Name);
			return new SimplePageControl(
				new Img("/resources/images/layout/logo.svg") { Style = "width: 14px; height: 14px;" },
				" ",
				link
			);
		}

		public override Task<IEnumerable<string>> EnumerateListValuesAsync(VariableTemplateContext context)
		{
			var allowedAppGroups = ApplicationGroupFilter ?? Enumerable.Empty<string>();
			// A case-insensitive set, so a filter entry "web" matches group "Web"; an empty set
			// lets every application through.
			var appGroups = new HashSet<string>(allowedAppGroups, StringComparer.OrdinalIgnoreCase);
			var applications = ApplicationCache.GetApplications(false)
				.Where(a => appGroups.Count == 0 || appGroups.Contains(a.ApplicationGroup_Name))
				.ToList();

			// The flags are indexed by position below, pairing each flag with the application at
			// the same index in the materialized list built above.
			var privileges = WebUserContext.CanPerformTasks(
				applications.Select(a => new ScopedTask(BuildMasterSecuredTask.ManageDeployments_ModifyDeploymentSettings, applicationId: a.Application_Id))
			);

			return Task.FromResult(
				applications
					.Where((a, i) => privileges[i])
					.Select(a => a.Application_Name)
			);
		}

		public override RichDescription GetDescription()
		{
			if (ApplicationGroupFilter?.Length > 0)
				return new RichDescription("Applications in ", new ListHilite(ApplicationGroupFilter), " groups.");
			return new RichDescription("Applications in all groups.");
		}
	}
}
