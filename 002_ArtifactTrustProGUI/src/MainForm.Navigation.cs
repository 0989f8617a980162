using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CynoVan.AzureSigningProgram;

internal sealed partial class MainForm:Form
{
 Panel BuildSuccessPage()
 {
  Panel page=CreatePage();
  Panel card=new RoundedPanel
  {
   Dock=DockStyle.Top,
   MinimumSize=new Size(0,560),
   Padding=new Padding(26),
   BackColor=Theme.Surface,
   BorderColor=Color.FromArgb(176,226,205)
  };
  TableLayoutPanel layout=new TableLayoutPanel
  {
   Dock=DockStyle.Fill
  ,ColumnCount=1
  ,RowCount=4
  ,BackColor=Color.Transparent
  ,Margin=Padding.Empty
  ,Padding=Padding.Empty
  };
  layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
  layout.RowStyles.Add(new RowStyle(SizeType.Absolute,98F));//header
  layout.RowStyles.Add(new RowStyle(SizeType.Absolute,270F));//details/batch
  layout.RowStyles.Add(new RowStyle(SizeType.Absolute,72F));//buttons
  layout.RowStyles.Add(new RowStyle(SizeType.Percent,100F));//footer/status
  TableLayoutPanel headline=new()
  {
   Dock=DockStyle.Fill
  ,ColumnCount=2
  ,RowCount=1
  ,BackColor=Color.Transparent
  ,Margin=Padding.Empty
  ,Padding=Padding.Empty
  };
  headline.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,78F));
  headline.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
  Panel markPanel=new()
  {
   Dock=DockStyle.Fill
  ,BackColor=Color.Transparent
  ,Margin=Padding.Empty
  };
  _successMark=new Label
  {
   Text="✓"
  ,Anchor=AnchorStyles.Top|AnchorStyles.Left
  ,Location=new Point(0,8)
  ,Size=new Size(66,66)
  ,TextAlign=ContentAlignment.MiddleCenter
  ,BackColor=Theme.Green
  ,ForeColor=Color.White
  ,Font=Theme.Font(23F,FontStyle.Bold)
  ,AccessibleName="Success"
  ,UseMnemonic=false
  };
  markPanel.Controls.Add(_successMark);
  headline.Controls.Add(markPanel,0,0);
  TableLayoutPanel headerText=new TableLayoutPanel
  {
   Dock=DockStyle.Fill
  ,ColumnCount=1
  ,RowCount=2
  ,BackColor=Color.Transparent
  ,Padding=new Padding(18,2,0,5)
  ,Margin=Padding.Empty
  };
  headerText.RowStyles.Add(new RowStyle(SizeType.Absolute,49F));
  headerText.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
  _successHeadline.Text="Your file is professionally signed";
  _successHeadline.Dock=DockStyle.Fill;
  _successHeadline.Font=Theme.Font(17.5F,FontStyle.Bold);
  _successHeadline.ForeColor=Theme.Ink900;
  _successHeadline.TextAlign=ContentAlignment.BottomLeft;
  _successHeadline.UseCompatibleTextRendering=true;
  _successHeadline.UseMnemonic=false;
  _successHeadline.Margin=Padding.Empty;
  headerText.Controls.Add(_successHeadline,0,0);
  _successSubheadline.Text="The Microsoft timestamp and Authenticode signature were verified successfully.";
  _successSubheadline.Dock=DockStyle.Fill;
  _successSubheadline.Font=Theme.Font(9.1F);
  _successSubheadline.ForeColor=Theme.Ink600;
  _successSubheadline.TextAlign=ContentAlignment.TopLeft;
  _successSubheadline.UseCompatibleTextRendering=true;
  _successSubheadline.UseMnemonic=false;
  _successSubheadline.Margin=Padding.Empty;
  headerText.Controls.Add(_successSubheadline,0,1);
  headline.Controls.Add(headerText,1,0);
  layout.Controls.Add(headline,0,0);
  TableLayoutPanel table=new TableLayoutPanel
  {
   Dock=DockStyle.Fill
  ,ColumnCount=2
  ,RowCount=4
  ,BackColor=Theme.Canvas
  ,Padding=new Padding(20,10,20,10)
  ,Margin=new Padding(0,0,0,8)
  };
  table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170F));
  table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
  for(int i=0;i<4;i++)table.RowStyles.Add(new RowStyle(SizeType.Percent,25F));
  ConfigureSuccessValue(_successFile,"—",false);
  ConfigureSuccessValue(_successPublisher,"—",false);
  ConfigureSuccessValue(_successHash,"—",true);
  ConfigureSuccessValue(_successTimestamp,"—",false);
  AddDetailRow(table,0,"Signed file",_successFile);
  AddDetailRow(table,1,"Verified publisher",_successPublisher);
  AddDetailRow(table,2,"Final SHA-256",_successHash);
  AddDetailRow(table,3,"Timestamp verification",_successTimestamp);
  _singleResultDetails=table;
  Panel resultArea=new()
  {
   Dock=DockStyle.Fill
  ,Margin=new Padding(0,0,0,8)
  };
  _batchSummaryHost.Dock=DockStyle.Fill;
  _batchSummaryHost.Padding=new Padding(20,12,20,12);
  _batchSummaryHost.BackColor=Theme.Canvas;
  _batchSummaryHost.Visible=false;
  _batchSummary.Dock=DockStyle.Fill;
  _batchSummary.Multiline=true;
  _batchSummary.MaxLength=int.MaxValue;
  _batchSummary.ReadOnly=true;
  _batchSummary.ScrollBars=ScrollBars.Vertical;
  _batchSummary.BorderStyle=BorderStyle.None;
  _batchSummary.BackColor=Theme.Canvas;
  _batchSummary.ForeColor=Theme.Ink600;
  _batchSummary.Font=new Font("Consolas",9F);
  _batchSummary.AccessibleName="Signed files and SHA-256 hashes";
  _batchSummaryHost.Controls.Add(_batchSummary);
  resultArea.Controls.Add(table);
  resultArea.Controls.Add(_batchSummaryHost);
  layout.Controls.Add(resultArea,0,1);
  TableLayoutPanel buttons=new()
  {
   Dock=DockStyle.Fill
  ,ColumnCount=3
  ,RowCount=1
  ,BackColor=Color.Transparent
  ,Padding=new Padding(0,12,0,8)
  ,Margin=Padding.Empty
  };
  buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,35F));
  buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,34F));
  buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,31F));
  buttons.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
  Theme.ConfigureButton(_openReportButton,true);
  _openReportButton.Dock=DockStyle.Fill;
  _openReportButton.Margin=new Padding(0,0,12,0);
  _openReportButton.UseMnemonic=false;
  Theme.ConfigureButton(_openFolderButton,false);
  _openFolderButton.Dock=DockStyle.Fill;
  _openFolderButton.Margin=new Padding(0,0,12,0);
  _openFolderButton.UseMnemonic=false;
  Theme.ConfigureButton(_copyHashButton,false);
  _copyHashButton.Dock=DockStyle.Fill;
  _copyHashButton.Margin=Padding.Empty;
  _copyHashButton.UseMnemonic=false;
  buttons.Controls.Add(_openReportButton,0,0);
  buttons.Controls.Add(_openFolderButton,1,0);
  buttons.Controls.Add(_copyHashButton,2,0);
  layout.Controls.Add(buttons,0,2);
  _reportStatus.Text="Your branded PDF verification report has been created and opened automatically.";
  _reportStatus.Dock=DockStyle.Fill;
  _reportStatus.Padding=new Padding(0,8,0,0);
  _reportStatus.ForeColor=Theme.Ink600;
  _reportStatus.Font=Theme.Font(8.7F);
  _reportStatus.TextAlign=ContentAlignment.TopLeft;
  _reportStatus.UseCompatibleTextRendering=true;
  _reportStatus.UseMnemonic=false;
  layout.Controls.Add(_reportStatus,0,3);
  card.Controls.Add(layout);
  card.Layout += delegate { ArrangeSuccessCard(card); };
#if NET
  card.DpiChangedAfterParent += delegate { ArrangeSuccessCard(card); };
#endif
  foreach (Label label in new[] {_successHeadline,_successSubheadline,_successFile,_successPublisher,_successHash,_successTimestamp,_reportStatus}) label.TextChanged += delegate { ArrangeSuccessCard(card); };
  page.Controls.Add(card);
  return page;
 }

 void WireEvents()
 {
  if(!_startupProbe)Shown+=async delegate
  {
   if(_automaticSetupStarted)return;
   _automaticSetupStarted=true;
   await Task.Yield();
   await PrepareSystemAsync();
  };
  _backButton.Click+=delegate{GoBack();};
  _nextButton.Click+=async delegate{await ContinueAsync();};
  _retrySetupButton.Click+=async delegate{await PrepareSystemAsync();};
  _cancelSetupButton.Click+=delegate{RequestSetupCancellation();};
  _signInButton.Click+=async delegate{await SignInAsync();};
  _signInSecondaryButton.Click+=delegate
  {
   if(!_signInInProgress)return;
   _signInSecondaryButton.Enabled=false;
   _footerStatus.Text="Canceling Microsoft sign-in safely…";
   _operationCts?.Cancel();
  };
  _globalSignOutButton.Click+=async delegate
  {
   if(_busy||_identity==null)return;
   DialogResult result=MessageBox.Show("Sign out of this program and remove its saved Microsoft Azure session from this Windows account?\n\nYour Microsoft Edge account and any normal Azure CLI profile are not changed.","Sign out of this program",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2);
   if(result==DialogResult.Yes)await LogOutMicrosoftAsync();
  };
  _privacyLink.LinkClicked+=delegate
  {
   if(_busy)
   {
    MessageBox.Show("Finish or cancel the current operation before opening the privacy agreement.","Operation in progress",MessageBoxButtons.OK,MessageBoxIcon.Information);
    return;
   }
   PrivacyAgreement.ShowForReview(this);
  };
  _subscriptionBox.SelectedIndexChanged+=async delegate{await SubscriptionChangedAsync();};
  _accountBox.SelectedIndexChanged+=delegate{RefreshProfileSelections();};
  _profileBox.SelectedIndexChanged+=delegate{ProfileSelectionChanged();};
  _manualResourceButton.Click+=delegate{EnterManualSigningResource();};
  _chooseFileButton.Click+=async delegate{await ChooseFileAsync();};
  _cancelButton.Click+=delegate{_operationCts?.Cancel();};
  _openReportButton.Click += async delegate
  {
   if(_result==null||string.IsNullOrWhiteSpace(_result.ReportPath))return;
   try{await _workflow.OpenReportAsync(_result.ReportPath);}
   catch(Exception ex){MessageBox.Show(ex.Message,"Unable to open report",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  };
  _openFolderButton.Click+=delegate
  {
   if(_result==null)return;
   try{Process.Start(new ProcessStartInfo("explorer.exe","/select,\""+_result.FilePath+"\"") { UseShellExecute=true});}
   catch(Exception ex){MessageBox.Show(ex.Message,"Unable to open file location",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  };
  _copyHashButton.Click += delegate
  {
   string value=_batchResult!=null ? _batchSummary.Text : _result?.Sha256After ?? "";
   if (string.IsNullOrWhiteSpace(value)) return;
   try { Clipboard.SetText(value); _footerStatus.Text=_batchResult!=null ? "File list and SHA-256 hashes copied to the clipboard." : "Final SHA-256 copied to the clipboard."; }
   catch(Exception ex) { MessageBox.Show(ex.Message,"Unable to copy SHA-256",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
  };
  KeyDown+=(_,e)=>
  {
   if(e.KeyCode==Keys.Escape&&_busy)
   {
    if(_preparingSystem)RequestSetupCancellation();else _operationCts?.Cancel();
    e.Handled=true;
   }
  };
 }

 void RequestSetupCancellation()
 {
  if(!_preparingSystem||!_busy)return;
  _cancelSetupButton.Enabled=false;
  _prerequisiteSummary.Text="Cancel requested • waiting for any active Microsoft installer to finish safely…";
  _prerequisiteSummary.ForeColor=Theme.Amber;
  _footerStatus.Text="Canceling automatic setup safely…";
  _operationCts?.Cancel();
 }

 void ShowPage(int index)
 {
  if(index<0||index>=_pages.Count)return;
  foreach(Panel panel in _pages)panel.Visible=false;
  _pageIndex=index;_pages[index].Visible=true;_pages[index].BringToFront();
  var current=index switch
  {
   0=>("ArtifactTrust Pro GUI","Works with Microsoft Artifact Signing"),
   1=>("Prepare this computer","Automatically prepare required Microsoft components"),
   2=>("Connect securely","Authenticate directly with Microsoft"),
   3=>("Select signing resources","Choose an existing Azure account and certificate profile"),
   4=>("Review your files","Choose one or more files to sign"),
   5=>("Signing in progress","Microsoft Azure Artifact Signing"),
   6 when _batchResult!=null=>(_batchResult.AllSucceeded ? "Signing complete" : _batchResult.Canceled ? "Signing canceled" : "Signing stopped",
    _batchResult.AllSucceeded ? "Your signed files are ready" : $"{_batchResult.SignedCount} of {_batchResult.Files.Count} files signed and verified"),
   _=>("Signing complete",_result!=null&&!string.IsNullOrWhiteSpace(_result.ReportPath)&&File.Exists(_result.ReportPath) ? "Your signed file and report are ready" : "Your signed file is ready")
  };
  _headerTitle.Text=current.Item1;_headerSubtitle.Text=current.Item2;
  UpdateNavigation();
  _pages[index].SelectNextControl(null,true,true,true,false);
 }

 int CurrentStep=>_pageIndex switch{<=1=>0,2=>1,3=>2,4=>3,_=>4};
 void UpdateNavigation()
 {
  for(int i=0;i<_stepItems.Count;i++)
  {
   _stepItems[i].Active=i==CurrentStep;
   _stepItems[i].Complete=i<CurrentStep||(_pageIndex==6&&i==4&&(_batchResult==null||_batchResult.AllSucceeded));
  }
  _backButton.Visible=_pageIndex is>0 and<5;
  _backButton.Enabled=!_busy;
  _retrySetupButton.Visible=_pageIndex==1&&!_preparingSystem&&(_setupFailed||_setupCanceled);
  _retrySetupButton.Enabled=!_busy;
  _cancelSetupButton.Visible=_pageIndex==1&&_preparingSystem;
  _cancelSetupButton.Enabled=_preparingSystem&&_busy;
  _signInButton.Enabled=!_busy;
  _signInSecondaryButton.Visible=_pageIndex==2&&_signInInProgress;
  _signInSecondaryButton.Enabled=_signInInProgress&&_busy;
  _signInSecondaryButton.Text="Cancel sign-in";
  _connectedAccountPanel.Visible=_identity!=null;
  _globalSignOutButton.Enabled=_identity!=null&&!_busy;
  _subscriptionBox.Enabled=!_busy;_accountBox.Enabled=!_busy;_profileBox.Enabled=!_busy;
  _manualResourceButton.Enabled=!_busy&&_subscriptionBox.SelectedItem is AzureSubscription;
  _chooseFileButton.Enabled=!_busy;
  _cancelButton.Enabled=_busy;
  bool reportReady=!_busy&&_batchResult==null&&_result!=null&&!string.IsNullOrWhiteSpace(_result.ReportPath)&&File.Exists(_result.ReportPath);
  bool batchReportMode=_batchResult!=null;
  _openReportButton.Enabled=reportReady;_openFolderButton.Enabled=!_busy&&_batchResult==null&&_result!=null;
  _openReportButton.BackColor=batchReportMode ? Theme.Border : Theme.Blue500;
  _openFolderButton.BackColor=batchReportMode ? Theme.Border : Theme.Surface;
  _copyHashButton.Enabled=!_busy&&(_batchResult!=null || (_result!=null&&!string.IsNullOrWhiteSpace(_result.Sha256After)));
  bool allPassed=_prerequisites.Count>0&&_prerequisites.All(item=>item.State==CheckState.Ready);
  _nextButton.Visible=_pageIndex!=5&&!(_pageIndex==1&&!_preparingSystem&&allPassed);
  _nextButton.Enabled=!_busy&&CanContinue();
  _nextButton.Text=_pageIndex==0 ? "Start automatic readiness" : _pageIndex==1 ? "Continue to Microsoft sign-in" : _pageIndex==2 ? (_identity==null ? "Sign in to continue" : "Continue") : _pageIndex==3 ? "Continue" : _pageIndex==4 ? "Sign this file" : _pageIndex==6 ? "Close" : "Continue";
  _footerStatus.Text=_pageIndex==0 ? "Readiness setup begins automatically on launch." : _pageIndex==1 ? (_setupRestartRequired ? "Restart Windows to finish setup, then reopen this program." : _preparingSystem ? "Checking and preparing trusted Microsoft components automatically…" : _setupCanceled ? "Automatic setup was canceled. Choose Retry setup when ready." : _setupFailed ? "Automatic setup needs attention. Review the status above, then retry." : _prerequisites.Count>0&&_prerequisites.All(item=>item.State==CheckState.Ready) ? "This computer is ready for Microsoft sign-in." : "Readiness setup starts automatically.") : _pageIndex==2 ? (_signInInProgress ? "Complete sign-in in Microsoft's browser, or select Cancel sign-in." : (_identity!=null ? "Saved Microsoft session active • use Sign out of this program in the sidebar to remove it." : "Authentication is handled by Microsoft.")) : _pageIndex==3 ? "Existing Azure resources only." : _pageIndex==4 ? "A verified unsigned backup will be preserved." : _pageIndex==6 ? (_batchResult!=null ? (_batchResult.AllSucceeded ? $"All {_batchResult.SignedCount} signatures verified." : $"{_batchResult.SignedCount} of {_batchResult.Files.Count} files signed. Review the list above.") : "Signature status: Valid") : "";
  AcceptButton=_nextButton.Visible&&_nextButton.Enabled?_nextButton:null;
 }
}
