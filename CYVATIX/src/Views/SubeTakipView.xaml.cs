/*
 * Shows the branch pairing stored by SubeTakipService, takes a numeric branch code and pairs
 * through PairAsync, then redraws the status and a QR image.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYVATIX.Views
{
public partial class SubeTakipView : System.Windows.Controls.UserControl
{
 public SubeTakipView(){InitializeComponent();Refresh();}
 void Refresh()
 {
  var c=Services.SubeTakipService.Read();
  CodeBox.Text=c?.BranchId??"";
  StatusText.Text=c==null?"Henüz eşleştirilmedi.":"Bağlı şube: "+c.BranchName+" ("+c.BranchId+")";
  // LastSync is shown in local time; it is blank when unpaired or never sent.
  LastSyncText.Text=c?.LastSync==null?"":"Son başarılı gönderim: "+c.LastSync.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
  // If QR creation throws, the image is just left empty.
  try{BranchQrImage.Source=Services.QrCodeImageService.CreateBitmap("https://sube-portal.example/subetakip",7);}catch{BranchQrImage.Source=null;}
  BranchQrHint.Text=c==null?"Önce 6 haneli şube koduyla bu bilgisayarı eşleştirin.":"Bağlı şube kodu: "+c.BranchId+" • QR yalnız giriş sayfasını açar; şifrenizi QR içine kaydetmez.";
 }
 private void Code_PreviewTextInput(object sender,TextCompositionEventArgs e)
 {e.Handled=!Regex.IsMatch(e.Text,@"^[0-9]+$");}
 private async void Connect_Click(object sender,RoutedEventArgs e)
 {
  // The button stays disabled until the call ends, so repeat clicks cannot start a second pairing.
  ConnectButton.IsEnabled=false;
  // Refresh overwrites StatusText, so the pairing message is put back when no pairing was stored.
  try{var msg=await Services.SubeTakipService.PairAsync(CodeBox.Text.Trim());StatusText.Text=msg;Refresh();if(Services.SubeTakipService.Read()==null)StatusText.Text=msg;}
  catch(Exception ex){StatusText.Text="Bağlantı hatası: "+ex.Message;}
  finally{ConnectButton.IsEnabled=true;}
 }
}
}
