# Builds the native stand-ins and the .NET solution into out/, and runs the tests.
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
XUNIT = $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

.PHONY: all test clean

all:
	dotnet build PcscBridge.sln

test: all
	xvfb-run -a mono $(XUNIT) out/PcscBridge.Tests.dll

clean:
	rm -rf out */obj tests/obj
