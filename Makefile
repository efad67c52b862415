# make: builds out/Installer.exe with the stand-ins of stubs/ beside it; make test: that, then the tests under Mono
PACKAGES = $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)

build:
	dotnet build src/Installer -o out
	dotnet build stubs/System.Management -o out
	cp stubs/Installer.exe.config out/
	gcc -shared -fPIC -O2 -o out/libkernel32.so stubs/kernel32/kernel32.c

test: build
	dotnet build tests -o out/tests
	mono $(PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe out/tests/Installer.Tests.dll

.PHONY: build test
