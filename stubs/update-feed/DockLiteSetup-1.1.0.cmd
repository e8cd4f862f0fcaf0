@echo off
rem Stand-in for the DockLite installer, served by the update server's stand-in in stubs/update-feed.
rem It installs nothing: it only shows that the verified download was started.
echo This is a stand-in for the DockLite 1.1.0 installer. Nothing was installed.
pause
