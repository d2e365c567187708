@echo off
start "" "/tmp/ftblink/FTBLinkClient.exe"
