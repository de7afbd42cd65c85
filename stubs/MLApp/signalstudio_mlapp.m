% Stands in for the MATLAB automation server (COM "Matlab.Application"): the Octave side of the stand-in MLApp.
% MLApp.cs writes this file into its own folder, puts that folder on the Octave path and sends one call a request:
% run a command in the base workspace, move a variable between a workspace and the data file, or call a function.
% The data file holds values as [kind rows cols] (int32) and the elements in column order (see WorkspaceFile.cs).
% The request ends with a line holding the marker and 0 (done) or 1 (failed, after the error message).
% ss_exists is exist(name, 'var') as the request line finds it in the base workspace (the top level): evaluated here,
% through evalin, it would set the base workspace's ans.
function signalstudio_mlapp(ss_marker, ss_op, ss_name, ss_workspace, ss_file, ss_nargout, ss_exists)
  ss_failed = 0;
  try
    switch ss_op
      case 'exec'
        fputs(stdout, evalc('evalin(''base'', ss_name);'));
      case 'get'
        ss_value = get_value(ss_name, ss_workspace, ss_exists);
        ss_fid = fopen(ss_file, 'w');
        write_value(ss_fid, ss_value);
        fclose(ss_fid);
      case 'put'
        ss_fid = fopen(ss_file, 'r');
        ss_value = read_value(ss_fid);
        fclose(ss_fid);
        put_value(ss_name, ss_workspace, ss_value);
      case 'feval'
        ss_fid = fopen(ss_file, 'r');
        ss_args = read_value(ss_fid);
        fclose(ss_fid);
        ss_out = cell(1, ss_nargout);
        if ss_nargout > 0
          [ss_out{:}] = feval(ss_name, ss_args{:});
        else
          feval(ss_name, ss_args{:});
        end
        ss_fid = fopen(ss_file, 'w');
        write_value(ss_fid, ss_out);
        fclose(ss_fid);
    end
  catch
    ss_failed = 1;
    fputs(stdout, ['error: ' lasterr()]);
  end
  fprintf('\n%s %d\n', ss_marker, ss_failed);
  fflush(stdout);
end

function ss_value = get_value(ss_name, ss_workspace, ss_exists)
  if strcmp(ss_workspace, 'global')
    if ~any(strcmp(who('global'), ss_name))
      error('''%s'' is not a global variable', ss_name);
    end
    eval(['global ' ss_name ';']);
    ss_value = eval(ss_name);
  else
    if ~isvarname(ss_name) || ~ss_exists
      error('''%s'' undefined', ss_name);
    end
    ss_value = evalin('base', ss_name);
  end
end

function put_value(ss_name, ss_workspace, ss_value)
  if ~isvarname(ss_name)
    error('''%s'' is not a valid variable name', ss_name);
  end
  if strcmp(ss_workspace, 'global')
    eval(['global ' ss_name ';']);
    eval([ss_name ' = ss_value;']);
  else
    assignin('base', ss_name, ss_value);
  end
end

function write_value(fid, v)
  sz = size(v);
  shape = [sz(1) prod(sz(2:end))];
  if iscell(v)
    fwrite(fid, [7 shape], 'int32');
    for k = 1:numel(v)
      write_value(fid, v{k});
    end
  elseif ischar(v)
    fwrite(fid, [4 shape], 'int32');
    fwrite(fid, v, 'uint8');
  elseif islogical(v)
    fwrite(fid, [3 shape], 'int32');
    fwrite(fid, v, 'uint8');
  elseif isa(v, 'uint8')
    fwrite(fid, [5 shape], 'int32');
    fwrite(fid, v, 'uint8');
  elseif isa(v, 'int32')
    fwrite(fid, [6 shape], 'int32');
    fwrite(fid, v, 'int32');
  elseif isa(v, 'single') && isreal(v)
    fwrite(fid, [2 shape], 'int32');
    fwrite(fid, v, 'single');
  elseif isnumeric(v) && isreal(v)
    fwrite(fid, [0 shape], 'int32');
    fwrite(fid, double(v), 'double');
  elseif isnumeric(v)
    fwrite(fid, [1 shape], 'int32');
    fwrite(fid, real(double(v)), 'double');
    fwrite(fid, imag(double(v)), 'double');
  else
    error('a %s value cannot be handed over', class(v));
  end
end

function v = read_value(fid)
  h = fread(fid, 3, 'int32');
  n = h(2) * h(3);
  switch h(1)
    case 0
      v = fread(fid, n, 'double');
    case 1
      v = complex(fread(fid, n, 'double'), fread(fid, n, 'double'));
    case 2
      v = fread(fid, n, 'single=>single');
    case 3
      v = logical(fread(fid, n, 'uint8'));
    case 4
      v = fread(fid, n, 'uint8=>char');
    case 5
      v = fread(fid, n, 'uint8=>uint8');
    case 6
      v = fread(fid, n, 'int32=>int32');
    case 7
      v = cell(n, 1);
      for k = 1:n
        v{k} = read_value(fid);
      end
  end
  v = reshape(v, h(2), h(3));
end
