@rem Stand-in game of the stand-in download server: prints its arguments and waits for a key.
@echo off
echo Stand-in game, arguments: %*
pause
