% Stands in for the automation server of a MATLAB session (COM "Matlab.Application", shared by a MATLAB that called
% enableservice('AutomationServer', true)), in the Octave session that the stand-in launcher (matlab) runs.
% signalstudio_mlapp_server(true) registers this session as the shared server of its desktop (its X display, as COM
% registers it for the logon session): the folder signalstudio-matlab-automation-<display> in the temporary folder,
% holding the session's process id (pid) and two FIFOs, the requests (in) and the answers (out); false removes it. Called with no argument (after the start command), it serves
% the requests of one client (MLApp.cs) after another: each line is one request of the stand-in MLApp, a call of
% signalstudio_mlapp evaluated in the base workspace, whose output is the answer; the line "exit" ends the session.
% Without a registration it returns at once.
function signalstudio_mlapp_server(enable)
  persistent folder;
  if nargin > 0
    if ~isempty(folder)
      unregister(folder);
      folder = [];
    end
    if enable
      folder = register();
    end
    return;
  end
  if isempty(folder)
    return;
  end
  while true
    in = fopen(fullfile(folder, 'in'), 'r');
    out = fopen(fullfile(folder, 'out'), 'w');
    while true
      line = read_line(in);
      if ~ischar(line)
        break;
      end
      if strcmp(line, 'exit')
        fclose(in);
        fclose(out);
        unregister(folder);
        exit(0);
      end
      try
        answer = evalc('evalin(''base'', line);');
      catch err
        answer = ['error: ' err.message char(10)];
      end
      fputs(out, answer);
      fflush(out);
    end
    fclose(in);
    fclose(out);
  end
end

% one line of a FIFO without its newline, -1 at its end; read byte by byte, since fgetl waits for more than the line
function line = read_line(fid)
  line = '';
  while true
    c = fread(fid, 1, 'char=>char');
    if isempty(c)
      line = -1;
      return;
    end
    if c == char(10)
      return;
    end
    line(end + 1) = c;
  end
end

function folder = register()
  folder = fullfile(tempdir(), ['signalstudio-matlab-automation-' getenv('DISPLAY')]);
  if exist(folder, 'dir')
    unregister(folder);
  end
  mkdir(folder);
  for name = {'in', 'out'}
    [err, msg] = mkfifo(fullfile(folder, name{1}), 600);
    if err ~= 0
      error('enableservice: %s', msg);
    end
  end
  fid = fopen(fullfile(folder, 'pid'), 'w');
  fprintf(fid, '%d\n', getpid());
  fclose(fid);
end

function unregister(folder)
  confirm_recursive_rmdir(false, 'local');
  if exist(folder, 'dir')
    rmdir(folder, 's');
  end
end
