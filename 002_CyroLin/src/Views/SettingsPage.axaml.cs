using Avalonia.Controls;
using CyroLin.Models;
using CyroLin.Services;
using CyroLin.ViewModels;

namespace CyroLin.Views;

public partial class SettingsPage : UserControl
{

}
