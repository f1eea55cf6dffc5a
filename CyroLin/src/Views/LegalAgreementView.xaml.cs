/*
 * Avalonia control that loads its XAML and, whenever attached to the visual tree, passes itself to
 * SystemBars.ApplyEdgeToEdge.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CyroLin.ViewModels;

namespace CyroLin.Views
{
    public partial class LegalAgreementView : UserControl
    {
        /// <summary>
        /// Tells the trimmer to keep the public properties of both types, which nothing here
        /// references directly.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, typeof(LegalAgreementViewModel))]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, typeof(LegalLine))]
        public LegalAgreementView()
        {
            InitializeComponent();
            // Runs on every attach, not once.
            AttachedToVisualTree += (_, _) => SystemBars.ApplyEdgeToEdge(this);
        }
    }
}
