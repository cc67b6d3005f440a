@echo off
rem Stand-in for the API's launch script.
set JAVA_OPTS=-Xmx256m
set JAR=orson-api.jar
java %JAVA_OPTS% -jar %JAR% --server.port=8080 1> logs\orson-api.log 2>&1
