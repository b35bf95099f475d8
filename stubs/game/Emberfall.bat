@echo off
rem Stand-in for the game, started by the launcher's Play button.
echo Emberfall is running. Press a key to quit.
pause > nul
