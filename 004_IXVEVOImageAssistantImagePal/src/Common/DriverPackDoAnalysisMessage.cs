/*
 * Bundles a selected product with its reference file requests so both travel together as one
 * message.
 */
using System.Collections.Generic;
using IXVEVO.ImageAssistant.ImagePal.Models;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    public class DriverPackDoAnalysisMessage
    {
        public ProductInfo SelectedProduct { get; set; }
        public List<ReferenceFileRequest> Requests { get; set; }
    }
}
