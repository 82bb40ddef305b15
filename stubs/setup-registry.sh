#!/usr/bin/env bash
# Stands in for the Windows desktop registry values that 003_AutoUpload's Uploader reads: writes them into Mono's
# registry (~/.mono/registry) for the current user.
#   HKEY_CURRENT_USER\Control Panel\Desktop\WindowMetrics  AppliedDPI = 96
#   HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Zoom  ZoomFactor = 100000 (100%)
set -e
csharp -e '
Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Control Panel\Desktop\WindowMetrics", "AppliedDPI", 96, Microsoft.Win32.RegistryValueKind.DWord);
Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Zoom", "ZoomFactor", 100000, Microsoft.Win32.RegistryValueKind.DWord);
'
