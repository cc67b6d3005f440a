@echo off
rem Stand-in for the engine's launch script.
set JAVA_OPTS=-Xms256m -Xmx512m
set JAR=orson-engine.jar
java %JAVA_OPTS% -jar %JAR% 1> logs\orson-engine.log 2>&1
