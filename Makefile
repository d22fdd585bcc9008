# Builds the native stand-ins and the .NET solution into out/, and runs the tests.
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
XUNIT = $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

.PHONY: all native test clean

# The stand-in for the Windows device stack (stubs/DriverStandIn): native library, driver/tool
# program, the dllmap of VeldaNix.dll and the driver package placeholder.
STANDIN = stubs/DriverStandIn

all: native
	dotnet build PcscBridge.sln

native: $(STANDIN)/*.c $(STANDIN)/standin.h
	mkdir -p out/Driver/x64/KMDF out/Driver/x86/KMDF
	gcc -shared -fPIC -O2 -Wall -Wno-format-truncation -Wl,-Bsymbolic -o out/libpcscstandin.so $(addprefix $(STANDIN)/,common.c setupapi.c kernel32.c winscard.c) -ldl -lpthread
	gcc -O2 -Wall -Wno-format-truncation -o out/driver-standin $(addprefix $(STANDIN)/,common.c driver.c winscard.c tool.c) -lpthread
	cp $(STANDIN)/VeldaNix.dll.config out/
	cp $(STANDIN)/VeldaNixPCSC.inf out/Driver/x64/KMDF/
	cp $(STANDIN)/VeldaNixPCSC.inf out/Driver/x86/KMDF/

# -noshadow: VeldaNix.dll is loaded from out/, where its .config and native stand-in are.
test: all
	xvfb-run -a mono $(XUNIT) out/PcscBridge.Tests.dll -noshadow

clean:
	rm -rf out */obj tests/obj
