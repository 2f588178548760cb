using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Pelvera.Windows;
using Pelvera.Windows.Logging;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using System.Windows.Controls.Primitives;


namespace Metadata_Manager.Pages.Status_Pages
{
	/// <summary>
	/// Interaction logic for MoveTermSet.xaml
	///</summary>
	public partial class MoveTermSet : Page
	{
		#region "Declarations"

		private ActionsViewModel _actionsViewModel;
		private TreeViewItem _settingsModel;
		private readonly SPOnlineClaimsContext _context;
		string _selectedType;
		#endregion

		#region "Constructor"

		/// <summary>
		/// The selected item's Type decides how deep the tree goes: a group being moved lists only
		/// term stores, a term set lists stores and groups, anything else lists every level down to
		/// terms.
		/// </summary>
		public MoveTermSet(ActionsViewModel actionsViewModel, SPOnlineClaimsContext context, TreeViewItem selectedItem)
		{
			try
			{
				this.InitializeComponent();

				_actionsViewModel = actionsViewModel;
				_context = context;
				_selectedType = selectedItem.Type;

				_settingsModel = new TreeViewItem();
				this.DataContext = _settingsModel;
			}
			catch (Exception ex)
			{
				LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "Page_Loaded(1)(2)", ex.Message);
			}
		}

		#endregion

		#region "Event Handlers"

		/// <summary>
		/// The load runs on a thread-pool thread because each ExecuteQuery blocks until the server
		/// answers, and the UI thread must stay responsive meanwhile.
		/// </summary>
		private async void Page_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				// Async Task to load Term info
				await Task.Run(async () =>
				{
					// Load the Term Store
					await LoadTermSet(_context);
				});

				  
			}
			catch (Exception ex)
			{
				LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "Page_Loaded(2)", ex.Message);
			}
		}
		/// <summary>
		/// Builds one complete tree per term store off the UI thread, then hands it to the
		/// TreeView. A null context loads nothing, and the tree stays empty.
		/// </summary>
		private async Task LoadTermSet(SPOnlineClaimsContext context)
		{

			try
			{
				// Begin the client context scope
				if (context != null)
				{
					using (var clientContext = context.CreateClientContext())
					{
						// Every collection costs its own round trip. For example, one store with 2
						// groups of 3 term sets each needs 1 + 1 + 2 + 6 = 10 queries before any
						// term is read.
						TermStoreCollection termStores = TaxonomySession.GetTaxonomySession(clientContext).TermStores;
						clientContext.Load(termStores);
						// Executing the batches
						clientContext.ExecuteQuery();
						// Get Login UserName															 
						var creds = termStores.Context.Credentials as NetworkCredential;
						// The login name is copied onto every node so that later actions can read
						// it from whichever node is selected; none for a cookie sign-in.
						string userName = creds?.UserName;
						// Load the Term Stores

						foreach (TermStore _termStore in termStores)
						{
							// Create the level 1(Tax Store) node
							TreeViewItem rootNode = new TreeViewItem { IsSelected = false, Language = Convert.ToString(_termStore.DefaultLanguage), UserName = userName, ID = _termStore.Id, Title = _termStore.Name, Image = SPServerType.Image.TaxonomyIcon, Type = SPServerType.Type.TaxonomyStore };
							// Load the Groups
							TermGroupCollection termGroups = _termStore.Groups;
							clientContext.Load(termGroups);
							// Executing the batches
							clientContext.ExecuteQuery();
							// Load all the Targets                          
							if (_selectedType != SPServerType.Type.TaxonomyGroup)
							{
								// Groups are listed only when the item being moved is not itself a
								// group.
								foreach (TermGroup _group in termGroups)
								{
									// Create the Group node
									TreeViewItem groupNode = new TreeViewItem { StoreName = _termStore.Name, Language = Convert.ToString(_termStore.DefaultLanguage), ID = _group.Id, IsSelected = false, Title = _group.Name, UserName = userName, Image = SPServerType.Image.GroupIcon, Type = SPServerType.Type.TaxonomyGroup };
									rootNode.Items.Add(groupNode);

									// Load the TermSets
									TermSetCollection termSets = _group.TermSets;
									clientContext.Load(termSets);
									// Executing the batches
									clientContext.ExecuteQuery();
									// Load all the Targets                                     
									if (_selectedType != SPServerType.Type.TaxonomyTermSet)
									{
										// Term sets are listed only when the item being moved is
										// not itself a term set.
										foreach (TermSet _termSet in termSets)
										{
											// Create the TermSet node
											TreeViewItem termSetNode = new TreeViewItem { GroupID = groupNode.ID, TermSetName = _termSet.Name, Language = Convert.ToString(_termStore.DefaultLanguage), StoreName = _termStore.Name, ID = _termSet.Id, GroupName = _group.Name, UserName = userName, IsSelected = false, Title = _termSet.Name, Image = SPServerType.Image.TermSetIcon, Type = SPServerType.Type.TaxonomyTermSet };
											groupNode.Items.Add(termSetNode);

											// Load the top-level terms
											TermCollection terms = _termSet.Terms;
											clientContext.Load(terms);
											// Executing the batches
											clientContext.ExecuteQuery();

											// Parse the terms and their children and add them to the tree
											foreach (Term term in terms)
											{
												LoadTermAndSubTerms(clientContext, term, termSetNode);
											}
											
												
										}
									}
								}
							}

							// The TreeView belongs to the UI thread, so the finished store node is
							// added through the dispatcher. Awaiting each call keeps the stores in
							// server order.
							await System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
							{
								MoveTaxTreeView.Items.Add(rootNode);
							}));

						 
						}
					}

				}
			}
			catch (Exception ex)
			{
				// A failure here stops the remaining stores from loading. Stores already added
				// stay in the tree.
				LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "LoadTermSet(3)(4)", ex.Message);
			}
		}
		/// <summary>
		/// Depth-first, with one query per term. Store, group, term set and language are copied
		/// down from the parent node. ParentName is the parent's Title, so a nested term gets its
		/// parent term's name.
		/// </summary>
		private void LoadTermAndSubTerms(ClientContext clientContext, Term term, TreeViewItem termSetNode)
		{
			try
			{
				// Create the term node
				TreeViewItem termNode = new TreeViewItem {GroupID = termSetNode.GroupID,ParentName = termSetNode.Title,StoreName = termSetNode.StoreName, GroupName = termSetNode.GroupName, ID = term.Id, TermSetName = termSetNode.TermSetName, IsSelected = false, UserName = termSetNode.UserName, Language = Convert.ToString(termSetNode.Language), Title = term.Name, SubTermName = term.Name, Type = SPServerType.Type.TaxonomyTerm, Image = SPServerType.Image.TermIcon };
				termSetNode.Items.Add(termNode);
				// Load the terms

				TermCollection terms = term.Terms;
				clientContext.Load(terms);
				// Executing the batches
				clientContext.ExecuteQuery();


				// Parse the terms and their children and add them to the tree
				foreach (Term subTerm in terms)
				{
					LoadTermAndSubTerms(clientContext, subTerm, termNode);
				}
			}
			catch (Exception ex)
			{
				// The error is caught per term, so only this term's subtree is cut short and its
				// siblings still load.
				LogService.ActiveLogWriter.WriteError(new Guid(), SVVSMMAssemblyInfo.AssemblyName, "LoadTermAndSubTerms(5)(6)", ex.Message);
			}
		}
		
		

		private void MoveTaxTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
		}
		#endregion
	}
}
