% Stands in for MATLAB's enableservice in the session that the stand-in launcher (matlab) runs:
% enableservice('AutomationServer', true) makes this session the shared MATLAB automation server, the one that the
% stand-in MLApp (MLApp.cs) attaches to as COM attaches "Matlab.Application" to a MATLAB that enabled it; false ends
% that. The server serves once the session's start command has run (signalstudio_mlapp_server). Returns the state
% before the call.
function previous = enableservice(service, enable)
  persistent enabled;
  if isempty(enabled)
    enabled = false;
  end
  if ~strcmp(service, 'AutomationServer')
    error('enableservice: the service %s is not available', service);
  end
  previous = enabled;
  if nargin > 1
    enabled = logical(enable);
    signalstudio_mlapp_server(enabled);
  end
end
